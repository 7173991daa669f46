// A small stand-in for the AjaxControlToolkit extenders that the datasheet page uses, since
// NuGet does not serve the toolkit here. Each extender writes a short self-contained script
// that attaches to its target text box; attaching twice to the same element does nothing.
using System;
using System.Web;
using System.Web.UI;

namespace AjaxControlToolkit
{
    public abstract class ExtenderControlBase : Control
    {
        public string TargetControlID { get; set; }

        // Returns the script that attaches the extender to the element with the given client id.
        protected abstract string GetScript(string targetClientId);

        // The script is handed to the ScriptManager, which writes it after the form on a full
        // load and runs it after the panel has been replaced on an async postback.
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // When TargetControlID is empty or names no control, this stub registers no script and
            // continues without error; System.Web's ExtenderControl, which the toolkit's extenders
            // build on, throws InvalidOperationException in both cases.
            Control target = string.IsNullOrEmpty(TargetControlID) ? null : NamingContainer.FindControl(TargetControlID);
            if (target != null)
            {
                ScriptManager.RegisterStartupScript(this, GetType(), ClientID, GetScript(target.ClientID), true);
            }
        }

        protected static string Js(string value)
        {
            return HttpUtility.JavaScriptStringEncode(value ?? string.Empty);
        }
    }

    [Flags]
    public enum FilterTypes
    {
        Custom = 1,
        Numbers = 2,
        UppercaseLetters = 4,
        LowercaseLetters = 8
    }

    public class FilteredTextBoxExtender : ExtenderControlBase
    {
        public FilterTypes FilterType { get; set; }

        public string ValidChars { get; set; }

        private const string script = @"(function () {
    var el = document.getElementById('$ID'), num = $NUM, upper = $UPPER, lower = $LOWER, chars = '$CHARS';
    if (!el || el.filterAttached) return;
    el.filterAttached = true;
    function ok(c) {
        return (num && c >= '0' && c <= '9') || (upper && c >= 'A' && c <= 'Z') ||
            (lower && c >= 'a' && c <= 'z') || chars.indexOf(c) >= 0;
    }
    el.addEventListener('keypress', function (e) {
        var c = e.key;
        if (c === undefined) {
            var code = e.charCode || e.which;
            if (!code || code < 32) return;
            c = String.fromCharCode(code);
        }
        if (e.ctrlKey || e.altKey || e.metaKey || c.length !== 1) return;
        if (!ok(c)) e.preventDefault();
    });
    el.addEventListener('input', function () {
        var s = el.value, t = '';
        for (var i = 0; i < s.length; i++) if (ok(s.charAt(i))) t += s.charAt(i);
        if (t !== s) el.value = t;
    });
})();";

        protected override string GetScript(string targetClientId)
        {
            bool custom = (FilterType & FilterTypes.Custom) != 0;
            return script
                .Replace("$ID", Js(targetClientId))
                .Replace("$NUM", (FilterType & FilterTypes.Numbers) != 0 ? "true" : "false")
                .Replace("$UPPER", (FilterType & FilterTypes.UppercaseLetters) != 0 ? "true" : "false")
                .Replace("$LOWER", (FilterType & FilterTypes.LowercaseLetters) != 0 ? "true" : "false")
                .Replace("$CHARS", custom ? Js(ValidChars) : string.Empty);
        }
    }

    public class CalendarExtender : ExtenderControlBase
    {
        public string CssClass { get; set; }

        public string OnClientDateSelectionChanged { get; set; }

        /// <summary>
        /// This stub's calendar always writes and reads the box as yyyy-mm-dd. The toolkit's
        /// CalendarExtender writes the date in its Format property, which by default is the
        /// culture's short date pattern "d".
        /// </summary>
        private const string script = @"(function () {
    var box = document.getElementById('$ID'), cb = '$CB';
    if (!box || box.calendarAttached) return;
    box.calendarAttached = true;
    var old = document.getElementById(box.id + '_calendar');
    if (old) old.parentNode.removeChild(old);
    var pop = document.createElement('div'), year, month;
    pop.id = box.id + '_calendar';
    pop.className = '$CSS';
    pop.style.position = 'absolute';
    pop.style.display = 'none';
    document.body.appendChild(pop);
    var sender = { hide: function () { pop.style.display = 'none'; }, get_element: function () { return box; } };
    function pad(n) { return (n < 10 ? '0' : '') + n; }
    function iso(y, m, d) { return y + '-' + pad(m + 1) + '-' + pad(d); }
    function draw() {
        var first = (new Date(year, month, 1).getDay() + 6) % 7, days = new Date(year, month + 1, 0).getDate();
        var now = new Date(), today = iso(now.getFullYear(), now.getMonth(), now.getDate());
        var h = '<table><tr><th><button type=""button"" data-nav=""-1"">&lt;</button></th><th colspan=""5"">' +
            year + '-' + pad(month + 1) + '</th><th><button type=""button"" data-nav=""1"">&gt;</button></th></tr>' +
            '<tr><th>Mo</th><th>Tu</th><th>We</th><th>Th</th><th>Fr</th><th>Sa</th><th>Su</th></tr><tr>';
        for (var i = 0; i < first; i++) h += '<td></td>';
        for (var d = 1; d <= days; d++, i++) {
            var v = iso(year, month, d);
            if (i > 0 && i % 7 === 0) h += '</tr><tr>';
            h += '<td class=""day' + (v === box.value ? ' selected' : '') + (v === today ? ' today' : '') + '"" data-day=""' + d + '"">' + d + '</td>';
        }
        pop.innerHTML = h + '</tr></table>';
    }
    function show() {
        if (pop.style.display !== 'none') return;
        var m = /^(\d{4})-(\d{1,2})-(\d{1,2})/.exec(box.value), d = m ? new Date(+m[1], m[2] - 1, +m[3]) : new Date();
        year = d.getFullYear(); month = d.getMonth(); draw();
        var r = box.getBoundingClientRect();
        pop.style.left = (r.left + window.pageXOffset) + 'px';
        pop.style.top = (r.bottom + window.pageYOffset) + 'px';
        pop.style.display = 'block';
    }
    pop.addEventListener('mousedown', function (e) { e.preventDefault(); });
    pop.addEventListener('click', function (e) {
        var t = e.target, nav = t.getAttribute('data-nav'), day = t.getAttribute('data-day');
        if (nav) { month += +nav; if (month < 0) { month = 11; year--; } if (month > 11) { month = 0; year++; } draw(); }
        if (!day) return;
        box.value = iso(year, month, +day);
        if (typeof window[cb] === 'function') window[cb](sender, null); else sender.hide();
    });
    box.addEventListener('focus', show);
    box.addEventListener('click', show);
    box.addEventListener('blur', sender.hide);
    document.addEventListener('mousedown', function outside(e) {
        if (!pop.parentNode) { document.removeEventListener('mousedown', outside); return; }
        if (e.target !== box && !pop.contains(e.target)) sender.hide();
    });
})();";

        protected override string GetScript(string targetClientId)
        {
            return script
                .Replace("$ID", Js(targetClientId))
                .Replace("$CB", Js(OnClientDateSelectionChanged))
                .Replace("$CSS", Js(CssClass));
        }
    }
}
