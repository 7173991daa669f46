// Client script of the datasheet page: numeric input checks, the calendar callback and the
// PNG fix for old browsers. The server's onblur scripts rely on the properties defined below.

// The server writes "valid" and "lastvalue" as HTML attributes but its onblur script reads them
// as element properties, so both are mapped to the attribute of the same name. Defined on the
// prototype, this also covers elements inserted later by async postbacks.
(function () {
    if (typeof HTMLElement === 'undefined' || HTMLElement.prototype.hasOwnProperty('lastvalue')) {
        return;
    }
    ['valid', 'lastvalue'].forEach(function (name) {
        Object.defineProperty(HTMLElement.prototype, name, {
            configurable: true,
            get: function () { return this.getAttribute(name); },
            set: function (value) { this.setAttribute(name, String(value)); }
        });
    });
})();

// Checks the value of a numeric text box against its isInteger, fieldLength and decLength
// attributes and marks the box valid or invalid.
function validValue(id) {
    var ele = document.getElementById(id);
    if (!ele) {
        return;
    }
    var value = ele.value;
    var isInteger = String(ele.getAttribute('isInteger')).toLowerCase() === 'true';
    var fieldLength = parseInt(ele.getAttribute('fieldLength'), 10);
    var decLength = parseInt(ele.getAttribute('decLength'), 10);
    if (!(decLength >= 0)) {
        decLength = -1; // unknown: no limit on the decimals
    }
    var ok = true;
    if (value !== '') {
        var m = isInteger ? /^[+-]?(\d+)$/.exec(value) : /^[+-]?(\d*)(?:\.(\d*))?$/.exec(value);
        if (!m || (m[1] + (m[2] || '')).length === 0) {
            ok = false;
        } else if (!isInteger && m[2] && decLength >= 0 && m[2].length > decLength) {
            ok = false;
        } else if (fieldLength >= 0 && m[1].replace(/^0+(?=\d)/, '').length > fieldLength - Math.max(decLength, 0)) {
            ok = false;
        }
    }
    ele.valid = ok ? 'true' : 'false';
    ele.title = ok ? '' : (ele.getAttribute('alertText') || '');
    ele.style.color = ok ? '' : 'red';
}

// Called by the calendar after a date is picked: closes it and posts the change the way
// leaving the box does.
function closeCalendar(sender, args) {
    sender.hide();
    var box = sender.get_element();
    if (box.onblur) {
        box.onblur();
    }
}

// Only IE 6 needs an alpha filter to show PNG images; other browsers are left alone.
// The visible argument is kept for the callers' signature.
function fixPNG(img, visible) {
    if (/MSIE 6/.test(navigator.userAgent) && /\.png$/i.test(img.src)) {
        img.runtimeStyle.filter = "progid:DXImageTransform.Microsoft.AlphaImageLoader(src='" +
            img.src.replace(/'/g, '%27') + "', sizingMethod='scale')";
        img.src = '../Images/blank.gif';
    }
}
