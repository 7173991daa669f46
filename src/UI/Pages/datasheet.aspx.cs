/*
 * Renders a datasheet in which each configured field of the record in focus becomes an input or
 * display control, placed by its configured coordinates, and edits are written back to that
 * record's folder. OnInit picks up the view and element. createBodyContent takes the first focused
 * record, and createWebControls builds a DatasheetControl for each visible field with a known edit
 * property, numbers the editable ones for tabbing and links dependent fields. Each control is an
 * update panel around one inner web control: its constructor loads the record value, change events
 * call UpdateField, and OnPreRender reloads the value when the view refreshes on changes or the
 * field it depends on changed. Every control copies the page's record when it is constructed, so
 * pageRecord must be set before any control is built. The head gets a stylesheet, a script file
 * and a startup script that shows a loading overlay during partial postbacks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.Specialized;
using System.Drawing;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Runtime.InteropServices;
using Autodesk.Productstream.Compass.Webserver.Application;
using Autodesk.Productstream.Compass.Webserver.ComInterop;
using Autodesk.Productstream.Compass.Webserver.Configuration.WebViews;
using Autodesk.Productstream.Compass.Webserver.UI.WebControls;
using AjaxControlToolkit;

namespace Autodesk.Productstream.Compass.Webserver.UI.Pages
{
    /// <summary>
    /// Page whose view, element and focused record are read directly by the nested DatasheetControl
    /// classes through their internalPage reference.
    /// </summary>
    public class DatasheetPage : ContentPage
    {
        /// <summary>
        /// Width of field borders and outlines in applyBorder; new Unit(1) is one pixel, rendered
        /// as "1px".
        /// </summary>
        protected const int pageBorderSize = 1;

        /// <summary>
        /// Set in OnInit by casting WebView; null when the view is null, in which case no fields
        /// are created.
        /// </summary>
        protected DatasheetView datasheetView;
        protected DatasheetElement datasheetElement;
        /// <summary>
        /// Set in createBodyContent from the first record in focus. It stays null when nothing is
        /// focused or the focus lookup throws, which makes createWebControls add no fields and
        /// Folder return null.
        /// </summary>
        protected IWebRecord pageRecord;
        /// <summary>
        /// Collection the last createWebControls call added its fields to; null until that call
        /// completes its tracer block.
        /// </summary>
        private ControlCollection webControls;

        /// <summary>
        /// Folder of the focused record, or null before createBodyContent has run or when nothing
        /// is in focus.
        /// </summary>
        public override IWebFolder Folder
        {
            get
            {
                return pageRecord == null ? null : pageRecord.Folder;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            // Direct casts: a WebView or ViewElement of another non-null type throws
            // InvalidCastException here, while null values lead to the early return below, which
            // keeps view state enabled and the body colour unchanged.
            this.datasheetView = (DatasheetView)this.WebView;
            this.datasheetElement = (DatasheetElement)this.ViewElement;
            if (datasheetElement == null || datasheetView == null)
                return;

            //when the page is refreshed no events are raised, so we can switch of the viewState
            EnableViewState = false;

            // Only a postback from an editable datasheet marks this view element as the last
            // active one; first loads and read-only sheets leave the flag untouched.
            if (!datasheetElement.IsReadOnly && IsPostBack)
                ViewElement.IsLastActiveView = true;

            // The page background takes the configured datasheet colour; non-updateable
            // InputFields reuse the same colour so that they blend in.
            this.pageBody.BackColor = datasheetView.BackColor;
        }

        protected override void createHeadContent(Control control)
        {
            base.createHeadContent(control);

            AddStyleSheet("datasheet.css");
            RegisterJavaScriptFile("datasheet_javascript", "datasheet.js");
            // Registered under typeof(string) and a fixed key, so repeated registration within one
            // request emits the block once; addScriptTags is false because RegRequestEventStr
            // already wraps the code in script tags.
            ClientScript.RegisterStartupScript(typeof(string), "datasheet_regRequest", RegRequestEventStr(), false);
        }

        /// <summary>
        /// Builds a script that hooks the ASP.NET AJAX PageRequestManager. When a partial postback
        /// starts it shows the semiTransparentLoadingDiv element in a nested frame window and
        /// disables that window's disabledEle; when it ends it hides the overlay and re-enables it.
        /// Each step sits in try/catch, so when the page is not inside the expected frame layout
        /// the lookups fail silently and the handlers do nothing.
        /// </summary>
        private string RegRequestEventStr()
        {
            StringBuilder script = new StringBuilder();
            script.Append("<script language=\"javascript\" type=\"text/javascript\">");
            script.Append(@"try {");
            script.Append(@"Sys.WebForms.PageRequestManager.getInstance().add_beginRequest(beginRequestHandle);");
            script.Append(@"Sys.WebForms.PageRequestManager.getInstance().add_endRequest(endRequestHandle);");
            // The window is the first frame of the first frame inside the top window's mainframe;
            // if any level is missing, windowObj stays undefined and both handlers fall into their
            // catch blocks.
            script.Append(@"var windowObj = top.mainframe.document.frames[0].frames[0].window;");
            script.Append(@"}");
            script.Append(@"catch(e) {}");
            script.Append(@"function beginRequestHandle(sender, Args) {");
            script.Append(@"try {");
            script.Append(@"windowObj.document.getElementById(""semiTransparentLoadingDiv"").style.display = ""block"";");
            script.Append(@" windowObj.eleDisabled = true; if (windowObj.disabledEle) windowObj.disabledEle.disabled = true;");
            script.Append(@"}");
            script.Append(@"catch(e) {}");
            script.Append(@"}");
            script.Append(@"function endRequestHandle(sender, Args) {");
            script.Append(@"try {");
            script.Append(@"windowObj.document.getElementById(""semiTransparentLoadingDiv"").style.display = ""none"";");
            script.Append(@" windowObj.eleDisabled = false; if (windowObj.disabledEle) windowObj.disabledEle.disabled = false;");
            // Marking the error as handled stops the PageRequestManager's default error reporting
            // for failed partial postbacks.
            script.Append(@" Args.set_errorHandled(true)");
            script.Append(@"}");
            script.Append(@"catch(e) {}");
            script.Append(@"}");
            script.Append("</script>");
            return script.ToString();
        }

        /// <summary>
        /// The order matters: pageRecord must be set before createWebControls, because each
        /// DatasheetControl constructor copies page.pageRecord and reads the field value from it.
        /// </summary>
        protected override void createBodyContent(Control control)
        {
            base.createBodyContent(control);

            try
            {
                // The view element is asked for its own focus; any exception is swallowed and
                // leaves pageRecord null, so the page then renders without fields.
                IWebSelection focus = ViewElement.get_Focus(ViewElement);
                if (focus.Count != 0)
                    this.pageRecord = focus.GetRecordAt(0);
            }
            catch (Exception)
            {
            }

            //add a context menu for the page
            RegisterContextMenuClickScript(pageBody, -1);

            // Fields go directly into the form's control collection, so their IDs (the field
            // names) are resolved within that naming container.
            createWebControls(pageForm.Controls);
        }

        /// <summary>
        /// Exposes the collection filled by createWebControls; null before it ran or when the view
        /// or element was missing.
        /// </summary>
        protected ControlCollection WebControls
        {
            get { return webControls; }
        }

        /// <summary>
        /// Add WebControls for all fields of the datasheet configuration
        /// </summary>
        /// <param name="controls"></param>
        protected void createWebControls(ControlCollection controls)
        {
            // Returns without touching controls or webControls when OnInit found no datasheet view
            // or element.
            if (datasheetElement == null || datasheetView == null)
                return;

            // The trace scope covers field creation and dependency wiring, and is closed when the
            // using block ends.
            using (ITracer trace = datasheetElement.Application.Tracer.BeginTrace("datasheet.aspx", "CreateFields", Trace))
            {
                //keep track of the TabIndex to set the TabIndex property of every field. The TabIndex is incremented for every
                //editable field.
                short tabIndex = 0;

                //we have to use a dictonary here because not all DatasheetFields are in the fields list, therefore the
                //ArrayCollection can't be used.
                Dictionary<string, DatasheetControl> webFields = new Dictionary<string, DatasheetControl>();

                // Fields are visited in their configured order, and that order decides the tab
                // numbering of editable controls.
                foreach (DatasheetView.Field field in datasheetView.Fields)
                {
                    DatasheetControl datasheetControl = null;
                    bool isEditableField = false;
                    // Without a record nothing is created, and fields that are invisible for the
                    // record's folder are skipped before any control is constructed.
                    if (this.pageRecord != null && !field.IsInvisible(ViewElement, pageRecord.Folder))
                    {
                        // Maps each edit property to a control class: editable text becomes
                        // InputField or DateInputField, checkbox becomes CheckBoxField, image and
                        // picture become display-only image controls, the two drop-down kinds
                        // become list controls and read-only becomes a LabelField. Any other value
                        // leaves datasheetControl null, and the field is skipped.
                        switch (field.EditProperty)
                        {
                            case EditProperties.edpEditable:
                                //we have a date field --> call a DateInputField, call a simple
                                //InputField otherwise
                                if (InputField.GetEditFormat(field.EditFormat) == FieldFormat.dateField)
                                    datasheetControl = new DateInputField(this, field);
                                else
                                    datasheetControl = new InputField(this, field);
                                isEditableField = true;
                                break;
                            case EditProperties.edpCheckbox:
                                datasheetControl = new CheckBoxField(this, field);
                                isEditableField = true;
                                break;
                            case EditProperties.edpImage:
                                datasheetControl = new ImageField(this, field);
                                break;
                            case EditProperties.edpPicture:
                                datasheetControl = new PictureField(this, field);
                                break;
                            case EditProperties.edpEditDropdown:
                                datasheetControl = new EditDropDownField(this, field);
                                isEditableField = true;
                                break;
                            case EditProperties.edpDropdown:
                                datasheetControl = new DropDownField(this, field);
                                isEditableField = true;
                                break;
                            case EditProperties.edpReadOnly:
                                datasheetControl = new LabelField(this, field);
                                break;
                        }
                        // Every branch that sets isEditableField also creates a control, so
                        // datasheetControl is never null here.
                        if (isEditableField)
                        {
                            // Pre-increment makes numbering start at 1. For example, label, input
                            // and checkbox fields in that order give the input tab index 1 and the
                            // checkbox 2, while the label keeps TABINDEX_DISABLED from its
                            // constructor.
                            ++tabIndex;
                            datasheetControl.TabIndex = tabIndex;
                        }
                        // Control IDs are field names, so two configured fields with the same name
                        // make Add throw ArgumentException.
                        if (datasheetControl != null)
                            webFields.Add(datasheetControl.ID, datasheetControl);
                    }
                }
                // The dependency wiring and the hidden button are added only when at least one
                // field control was built.
                if (webFields.Count != 0)
                {
                    // Find dependet fields for every field and set the ID of the source field.
                    // The other field will be set as markup source for the referenced field.
                    foreach (KeyValuePair<string, DatasheetControl> keyVal in webFields)
                    {
                        if (keyVal.Value == null)
                            continue;
                        // For each field listed as dependent on this control, the control built
                        // for it gets DependsOn pointing here, so its OnPreRender reloads when
                        // this control's value changed. For example, if A lists B, then
                        // B.DependsOn is A. A field listed by two different controls makes the
                        // DependsOn setter throw.
                        foreach (DatasheetView.Field fieldLoop in keyVal.Value.DependentFields)
                        {
                            if (fieldLoop.Name == keyVal.Value.ID)
                                continue;
                            DatasheetControl value = null;
                            // Lookup by field name, which matches the ID each control took from
                            // field.Name; dependent fields that were skipped or invisible have no
                            // entry and are ignored.
                            webFields.TryGetValue(fieldLoop.Name, out value);
                            if (value != null)
                                value.DependsOn = keyVal.Value;
                        }
                        // Controls join the form only after their dependents have been wired.
                        controls.Add(keyVal.Value);
                    }

                    // With Visible false the button renders no markup, although it is still part
                    // of the control tree.
                    Button trigger = new Button();
                    trigger.Visible = false;
                    controls.Add(trigger);
                }

                // Recorded only after every field was added; an exception while building leaves
                // the previous value in place.
                webControls = controls;
            }
        }

        /// <summary>
        /// Base for every field control: an UpdatePanel that holds exactly one inner web control, a
        /// label by default, and refreshes only when Update is called. It keeps the field
        /// configuration, page, record and user, loads the value through DoUpdate and writes it
        /// through UpdateField. Posted data is forwarded to the control named by internalHandler.
        /// </summary>
        protected abstract class DatasheetControl : UpdatePanel, IComparable, IPostBackDataHandler
        {
            #region Tabindex staff
            /// <summary>Don't set a TabIndex</summary>
            public const short TABINDEX_NOTSET = 0;
            /// <summary>TabIndex is disabled. Disable this control.</summary>
            public const short TABINDEX_DISABLED = -1;
            #endregion

            #region Private Fields

            /// <summary>
            /// The child that the constructor adds to the content template; typed setters in
            /// subclasses assign it, and the last assignment made during initInternalControl
            /// decides what is rendered.
            /// </summary>
            private WebControl _internalControl;

            #endregion

            #region Internal Fields

            /// <summary>
            /// Configuration of the field this control shows; its FieldValue is both the record
            /// field name used for updates and the expression substituted in Text.
            /// </summary>
            protected DatasheetView.Field internalField;

            protected DatasheetPage internalPage;

            /// <summary>
            /// Copied from the page when the control is constructed and not refreshed afterwards.
            /// </summary>
            protected IWebRecord internalRecord;
            protected WebUser internalUser;

            #endregion

            #region Private Variables

            /// <summary>
            /// Keeps the temporary-key deletion in UpdateField to at most one run for this control
            /// instance.
            /// </summary>
            private Boolean IDENTDeleted;
            #endregion

            #region Properties

            /// <summary>
            /// Null in the base class, so LoadPostData returns false and RaisePostDataChangedEvent
            /// does nothing; subclasses return their inner input control.
            /// </summary>
            protected virtual IPostBackDataHandler internalHandler
            {
                get
                {
                    return null;
                }
            }

            /// <summary>
            /// Subclasses assign this through their typed setters so that the inner control and
            /// their typed field always refer to the same object.
            /// </summary>
            protected WebControl internalControl
            {
                get
                {
                    return _internalControl;
                }
                set
                {
                    _internalControl = value;
                }
            }

            public DatasheetView.Field FieldConfiguration
            {
                get { return internalField; }
            }

            /// <summary>
            /// Null when no record was in focus, which turns off updates, field lengths and
            /// updateability checks.
            /// </summary>
            protected IWebFolder internalFolder
            {
                get
                {
                    return internalRecord == null ? null : internalRecord.Folder;
                }
            }

            #endregion

            #region Constructor

            /// <summary>
            /// Virtual members such as initInternalControl, IsFieldUpdateable and DoUpdate run here
            /// before the derived constructor body, so overrides must not rely on state that their
            /// own constructors set.
            /// </summary>
            protected DatasheetControl(
                DatasheetPage page, DatasheetView.Field field)
                : base()
            {
                // Starts as TABINDEX_DISABLED; createWebControls overwrites it for editable fields
                // after construction.
                this.tabIndex = TABINDEX_DISABLED;

                this.internalField = field;
                this.internalPage = page;
                this.internalRecord = page.pageRecord;
                this.internalUser = page.WebUser;

                // The ID is set before InitializeControl, which derives the inner control's ID
                // from UniqueID.
                this.ID = field.Name;
                InitializeControl();

                //add the control as child and set the update mode
                ContentTemplateContainer.Controls.Add(internalControl);
                // Conditional mode means the panel is re-rendered in a partial postback only when
                // Update is called, as OnPreRender does after a reload.
                UpdateMode = UpdatePanelUpdateMode.Conditional;
            }

            #endregion

            #region internal Properties

            /// <summary>
            /// The setter assigns both the label and internalControl. A subclass that falls back to
            /// base.initInternalControl therefore renders a label in place of its own typed
            /// control.
            /// </summary>
            private Label internalLabel
            {
                get
                {
                    return _label;
                }
                set
                {
                    _internalControl = _label = value;
                }
            }

            #endregion

            #region Properties DatasheetControl

            /// <summary>
            /// Write-once: a second assignment throws InvalidOperationException, and null means the
            /// control depends on no other field.
            /// </summary>
            public DatasheetControl DependsOn
            {
                get
                {
                    return _depends;
                }
                set
                {
                    if (_depends != null)
                        throw new InvalidOperationException("Control dependency is already set");
                    _depends = value;
                }
            }

            /// <summary>
            /// True when the view refreshes fields on any change or when other fields depend on
            /// this one.
            /// </summary>
            protected Boolean RegisterPostback
            {
                get { return internalPage.datasheetView.UpdateFieldsOnChanges || DependentFields.Length > 0; }
            }

            /// <summary>
            /// Recomputed from the configuration on each access, so CompareTo and RegisterPostback
            /// query the field every time they run.
            /// </summary>
            public DatasheetView.Field[] DependentFields
            {
                get
                {
                    return internalField.getDependentFields(internalPage.datasheetView);
                }
            }

            /// <summary>
            /// The base getter reports TABINDEX_DISABLED whatever was stored; subclasses return the
            /// stored tabIndex once their typed inner control exists. The setter both stores the
            /// value and pushes it to the inner control.
            /// </summary>
            public virtual short TabIndex
            {
                get
                {
                    //currently not supported
                    return TABINDEX_DISABLED;
                }
                set
                {
                    tabIndex = value;
                    if (internalControl != null)
                        internalControl.TabIndex = value;
                }
            }

            public virtual String Value
            {
                get
                {
                    // The label holds HTML-encoded text, so the getter decodes and the setter
                    // encodes. Value therefore always deals in plain text. For example, "a<b" is
                    // stored as "a&lt;b" and read back as "a<b".
                    return internalLabel == null ? null : HttpUtility.HtmlDecode(internalLabel.Text);
                }
                set
                {
                    if (internalLabel != null)
                        internalLabel.Text = HttpUtility.HtmlEncode(value);
                }
            }

            /// <summary>
            /// Read-only applies to the whole datasheet element, so it switches off updates for
            /// every field on the page.
            /// </summary>
            protected Boolean IsReadOnly
            {
                get { return internalPage.datasheetElement.IsReadOnly; }
            }

            /// <summary>
            /// The folder is asked only after a successful call and the answer is then cached. A
            /// failing call leaves the cache unset, returns the previous answer (false initially)
            /// and retries on the next access; without a folder the result is always false.
            /// </summary>
            public Boolean IsFieldUpdateable
            {
                get
                {
                    if (IsReadOnly)
                        return false;
                    try
                    {
                        if (internalFolder != null)
                        {
                            if (!_updateableHandled)
                                _isUpdateable = internalFolder.IsFieldUpdateable(internalPage.ViewElement, internalField.FieldValue);
                            _updateableHandled = true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    return _isUpdateable;
                }
            }

            /// <summary>
            /// Three outcomes: an empty obligatory value is reset to LastValue, an unchanged value
            /// does nothing, and a changed value is written to the folder, or reset if there is no
            /// folder. For example, clearing an obligatory text field restores the text it held
            /// when last loaded.
            /// </summary>
            protected virtual void UpdateField()
            {
                //set value back to Compass if no value set in case of obligatory fields
                if (IsValueEmpty && internalField.IsObligatory)
                {
                    // set back to last value
                    ResetValue();
                    return;
                }
                // LastValue is not updated after the write, so HasValueChanged stays true until
                // the next DoUpdate; OnPreRender of dependent fields relies on this.
                if (HasValueChanged)
                {
                    IWebFolder folder = internalFolder;
                    if (folder == null)
                    {
                        // set back to last value
                        ResetValue();
                        return;
                    }
                    IWebViewBase viewElement = internalPage.ViewElement;
                    updateFolder(Value);
                    // The parent view is notified only after the folder has accepted the value.
                    viewElement.Parent.NotifyChildChanged(viewElement);
                    //>> BEGIN IDENT_IUT_KEY
                    if (internalField.FieldValue == "IDENT" && !IDENTDeleted)
                    {
                        // A database view name is resolved through folder substitution, and the
                        // folder is asked to delete two temporary keys, built from that name, the
                        // tokens IDENT and FILE_NAME, and the value held before the change.
                        string activeIdenDB = internalPage.pageRecord.Folder.Substitute("#(INI:#(CfgAttribute:IdentityFolder):DBView)");
                        internalPage.pageRecord.Folder.CallFunction(viewElement, "___DeleteTempKey", activeIdenDB + " IDENT " + LastValue, "");
                        internalPage.pageRecord.Folder.CallFunction(viewElement, "___DeleteTempKey", activeIdenDB + " FILE_NAME " + LastValue, "");
                        IDENTDeleted = true;
                    }
                    //<< END IDENT_IUT_KEY
                }
            }

            protected virtual void updateFolder(Object value)
            {
                internalPage.pageRecord.Folder.UpdateField(
                    internalPage.ViewElement, internalField.FieldValue, value);
            }

            /// <summary>
            /// Loads the record text into LastValue and then into the label, so both start out
            /// equal. Subclasses without a label call this too, and it then does nothing.
            /// </summary>
            protected virtual void DoUpdate()
            {
                if (internalLabel != null)
                {
                    LastValue = Text;
                    Value = LastValue;
                }
            }

            protected virtual string GetValidValue(string value)
            {
                return value;
            }

            /// <summary>
            /// Runs once per control instance: when the current value is empty and the record
            /// breaks the field's obligatory rule, the field is told about it along with the
            /// folder, view and LastValue.
            /// </summary>
            protected void preventObligatoryViolation()
            {
                if (_obligatoryViolationRegistered)
                    return;
                _obligatoryViolationRegistered = true;
                if (IsValueEmpty && IsObligatoryViolation)
                    internalField.ObligatoryViolation(internalFolder, internalPage.ViewElement, LastValue);
            }

            protected bool IsObligatory
            {
                get { return internalField.IsObligatory; }
            }

            protected bool IsObligatoryViolation
            {
                get { return internalField.IsObligatoryViolation(internalRecord); }
            }

            /// <summary>
            /// Emptiness follows the field's own rule applied to the current Value, not a plain
            /// null or empty-string test.
            /// </summary>
            protected virtual bool IsValueEmpty
            {
                get { return internalField.IsValueEmpty(Value); }
            }

            /// <summary>
            /// The value as last loaded from the record; it is the baseline for HasValueChanged and
            /// the value ResetValue restores.
            /// </summary>
            protected virtual string LastValue
            {
                get { return _lastValue; }
                set { _lastValue = value; }
            }

            /// <summary>
            /// Ordinal string comparison: "5" against "5.0", or null against "", counts as a
            /// change.
            /// </summary>
            public bool HasValueChanged
            {
                get { return Value != LastValue; }
            }

            protected void ResetValue()
            {
                Value = LastValue;
            }

            #endregion

            #region Methods

            /// <summary>
            /// The inner control is created first so that DoUpdate and setStyle have something to
            /// work on. An invisible field returns early without ID, style or tab index, and its
            /// bare inner control is still added by the constructor.
            /// </summary>
            protected void InitializeControl()
            {
                initInternalControl();
                // With no record the visibility check falls back to the view element and folder,
                // which is null in that case.
                if (internalRecord == null)
                {
                    if (internalField.IsInvisible(internalPage.ViewElement, internalFolder))
                        return;
                }
                else if (internalField.IsInvisible(internalRecord))
                    return;

                // DoUpdate loads the record's value into LastValue and Value. UpdateField then
                // normally finds no change; the exception is an empty obligatory field, which it
                // resets.
                DoUpdate();
                UpdateField();

                // The inner ID is prefixed with "internal_" so that it differs from the panel's
                // own ID.
                internalControl.ID = "internal_" + UniqueID;

                setStyle();
                internalControl.TabIndex = TabIndex;
            }

            /// <summary>
            /// Runs after initInternalControl, so a class set there (such as fieldMultiLine) is
            /// kept and only an empty class becomes "field".
            /// </summary>
            protected void setStyle()
            {
                if (string.IsNullOrEmpty(internalControl.CssClass))
                    internalControl.CssClass = "field";

                Color color = internalField.BackColor;
                if (color != Color.Empty)
                    ControlStyle.BackColor = color;

                color = internalField.TextColor;
                if (color != Color.Empty)
                    ControlStyle.ForeColor = color;

                // Only border styles 1 and 2 draw a border; 0, negative values and 3 or more leave
                // the control without one.
                int style = internalField.BorderStyle;
                if (style > 0 && style < 3)
                    applyBorder();
            }

            /// <summary>
            /// IE6 gets a real border of pageBorderSize in Utils.BorderColor. Other browsers get a
            /// solid outline of the same width and no border; a CSS outline takes no layout space.
            /// </summary>
            protected virtual void applyBorder()
            { 
                if (internalPage.IsBrowserIE6)
                {
                    ControlStyle.BorderWidth = new Unit(pageBorderSize);
                    ControlStyle.BorderColor = Utils.BorderColor;
                }
                else
                {
                    internalControl.Style["outline"] = new Unit(pageBorderSize).ToString();
                    internalControl.Style["outline-color"] = Utils.HtmlBorderColor;
                    internalControl.Style["outline-style"] = "solid";
                    ControlStyle.BorderStyle = BorderStyle.None;
                }
            }

            /// <summary>
            /// Styling goes to the inner control rather than the panel, so colours and borders land
            /// on the visible field.
            /// </summary>
            public virtual Style ControlStyle
            {
                get { return internalControl.ControlStyle; }
            }

            /// <summary>
            /// XPosition is taken as ex units; for example, XPosition 10 renders as "10ex".
            /// </summary>
            protected virtual Unit Left
            {
                get
                {
                    return new Unit(internalField.XPosition, UnitType.Ex);
                }
            }

            /// <summary>
            /// Compass works in Ex, here we work in points. So we convert the
            /// Y position of the DatasheetFiald (Ex) into Points.
            /// IWebUser.YOffset gives us the Y Offsett for 1Ex in points.
            /// To convert the 'Y-Ex' to 'Y-Points' we have to multiply the YOffsett with the
            /// 'Y-Ex'. Which is done in this function.
            /// </summary>
            protected virtual Unit Top
            {
                get
                {
                    // For example, YPosition 3 with a YOffset of 12 gives Unit.Point(36), rendered
                    // as "36pt".
                    return Unit.Point(internalField.YPosition * internalUser.YOffset);
                }
            }

            /// <summary>
            /// With XPosition 0 and a width of zero or below the field spans 100%; otherwise Width
            /// is in ex, so Width 20 gives "20ex".
            /// </summary>
            protected virtual Unit Width
            {
                get
                {
                    //The predefinded datasheets (created via New->Page->Datasheet) set an width (-2). To use it
                    //within the WebClient we have to reset it to zero, because there otherwise are no
                    //horizonal scrollbars.
                    if (internalField.XPosition == 0 && internalField.Width <= 0)
                        return Unit.Percentage(100);
                    
                    return new Unit(internalField.Width, UnitType.Ex);
                }
            }

            /// <summary>
            /// Three cases: YPosition 0 with a height of zero or below gives 100%; a height above 1
            /// gives Height times YOffset in points (4 and 12 give 48pt); anything else gives one
            /// row of YOffset points.
            /// </summary>
            protected virtual Unit Height
            {
                get
                {
                    //The predefinded datasheets (created via New->Page->Datasheet) set an height (-2). To use it
                    //within the WebClient we have to reset it to zero, because there otherwise are no
                    //vertical scrollbars.
                    if (internalField.YPosition == 0 && internalField.Height <= 0)
                        return Unit.Percentage(100);
                    
                    //For Non-Fullscreen fields set the height without the UINITS-Factor.
                    if (internalField.Height > 1)
                        return Unit.Point(internalField.Height * internalUser.YOffset);
                    
                    return Unit.Point(internalUser.YOffset);
                }
            }

            /// <summary>
            /// The default inner control is a label filled by DoUpdate; subclasses replace it or
            /// fall back to it when the field is not updateable.
            /// </summary>
            protected virtual void initInternalControl()
            {
                internalLabel = new Label();
            }

            /// <summary>
            /// Produces the record-side text for the field. Database fields substitute FieldValue
            /// and read that record field; Compass variables, functions, queries and tables return
            /// the substitution itself; other field types give an empty string. COM errors that
            /// reach the outer catch are logged and also give an empty string.
            /// </summary>
            protected string Text
            {
                get
                {
                    try
                    {
                        // FieldType is an int compared against the enum values cast to int.
                        switch (internalField.FieldType)
                        {
                            case (int)DatasheetFieldType.dftDatabaseField:
                                //getValue is not working for tables that have no field. Therefore we
                                //use the try..catch block to avoid that. For more information see
                                //bugzilla: 1914956
                                object o = null;
                                try
                                {
                                    if (internalRecord != null)
                                    {
                                        string sSub = GlobalFunctions.substitute(
                                            internalField.FieldValue, internalRecord, internalFolder, internalPage.WebUser);
                                        try
                                        {
                                            // A COM error from GetValue leaves o null, and
                                            // Convert.ToString(null) then returns an empty string.
                                            o = internalRecord.GetValue(sSub);
                                        }
                                        catch (COMException)
                                        {
                                            // if the substituted value is not a valid field
                                            // the value is just empty. No handling needed.
                                        }
                                    }
                                    else
                                        o = String.Empty;
                                }
                                catch (COMException ex)
                                {
                                    if (ex.ErrorCode != unchecked((int)0x80042C43))
                                        throw;

                                    // If a field has no value, the exception 0x80042C43 is thrown.
                                    // However we just don't want to show anything in that case.
                                }
                                // Dates use the current culture's short date pattern ("d"); every
                                // other value, null included, goes through Convert.ToString.
                                if (o is DateTime)
                                {
                                    DateTime dt = (DateTime)o;
                                    return dt.ToString("d");
                                }
                                else
                                    return System.Convert.ToString(o);

                            // These types are shown as the substituted expression itself, with no
                            // record field read.
                            case (int)DatasheetFieldType.dftCompassVariable:
                            case (int)DatasheetFieldType.dftCompassFunction:
                            case (int)DatasheetFieldType.dftCompassQuery:
                            case (int)DatasheetFieldType.dftTable:
                                return GlobalFunctions.substitute(
                                    internalField.FieldValue, internalRecord, internalFolder, internalPage.WebUser);
                        }
                    }
                    catch (COMException ex)
                    {
                        // Other COM errors rethrown by the inner catch end up here as well, so a
                        // failing field shows empty text instead of breaking the page.
                        GlobalFunctions.logError(internalUser, "Unhandled Exception for " + this.ID, ex);
                    }
                    return String.Empty;
                }
            }
            #endregion

            #region Event Handlers
            /// <summary>
            /// for normal controls (except InputFields)
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="arguments"></param>
            protected virtual void controlChanged(object sender, EventArgs arguments)
            {
                // Change events on read-only or non-updateable fields are ignored, so nothing is
                // written back.
                if (IsFieldUpdateable)
                    UpdateField();
            }

            /// <summary>
            /// Position and size are applied right before rendering, so they reflect the final
            /// Width and Height overrides. Left and Top go into inline style, and width and height
            /// are also written as max-width and max-height.
            /// </summary>
            protected override void RenderChildren(HtmlTextWriter writer)
            {
                if (!Left.IsEmpty)
                    internalControl.Style[HtmlTextWriterStyle.Left] = Left.ToString();
                if (!Top.IsEmpty)
                    internalControl.Style[HtmlTextWriterStyle.Top] = Top.ToString();
                if (!Width.IsEmpty)
                {
                    internalControl.Width = Width;

                    // this should actually be done by internalControl.Width = Width
                    // but this ignores the stylesheet cascades
                    internalControl.Style["max-width"] = Width.ToString();
                }
                if (!Height.IsEmpty)
                {
                    internalControl.Height = Height;

                    // this should actually be done by internalControl.Height = Height
                    // but this ignores the stylesheet cascades
                    internalControl.Style.Add("max-height", Height.ToString());

                }
                else
                {
                    // Only an exact Label gets the fixed height; base Height is never empty, so
                    // this applies to the list controls and their label fallback. A non-updateable
                    // DropDownField, for example, renders its label 16 pixels high.
                    if (internalControl.GetType() == typeof(Label))
                    {
                        Unit unit = new Unit(16);
                        internalControl.Height = unit;
                        internalControl.Style.Add("max-height", unit.ToString());
                    }
                }
                base.RenderChildren(writer);
            }

            /// <summary>
            /// An empty label is given "&amp;nbsp;" directly, not through Value, so the entity is
            /// written out as-is instead of being encoded.
            /// </summary>
            protected override void Render(HtmlTextWriter writer)
            {
                if (_label != null && String.IsNullOrEmpty(_label.Text))
                    _label.Text = "&nbsp;";
                base.Render(writer);
            }

            /// <summary>
            /// The value is reloaded, checked and the panel refreshed when the view updates on
            /// every change, or when the source field changed. With UpdateFieldsOnChanges off, the
            /// source keeps its old LastValue after writing, so its HasValueChanged is still true
            /// when this runs.
            /// </summary>
            protected override void OnPreRender(EventArgs e)
            {
                if (internalPage.datasheetView.UpdateFieldsOnChanges ||
                    (DependsOn != null && DependsOn.HasValueChanged))
                {
                    DoUpdate();
                    UpdateField();
                    Update();
                }
                // The obligatory check runs on every PreRender call, but
                // preventObligatoryViolation reports at most once.
                preventObligatoryViolation();
                base.OnPreRender(e);
            }
            #endregion

            #region IComparable Members

            /// <summary>
            /// Returns 0 for non-DatasheetControl arguments and when neither control has
            /// dependents. It returns 1 when this field is among the other control's dependents, so
            /// this control sorts after its source, and -1 otherwise. For example, if A lists B,
            /// B.CompareTo(A) is 1.
            /// </summary>
            public int CompareTo(object obj)
            {
                DatasheetControl control = obj as DatasheetControl;
                if (control == null)
                    return 0;

                DatasheetView.Field[] fields = control.DependentFields;
                if (DependentFields.Length == 0 && fields.Length == 0)
                    return 0;

                foreach (DatasheetView.Field field in fields)
                    if (field == this.FieldConfiguration)
                        return 1;
                return -1;
            }

            #endregion
            #region IPostBackDataHandler Members

            /// <summary>
            /// Post data is forwarded unchanged to the inner control named by internalHandler.
            /// </summary>
            public virtual bool LoadPostData(string postDataKey, NameValueCollection postCollection)
            {
                if (internalHandler == null)
                    return false;
                return internalHandler.LoadPostData(postDataKey, postCollection);
            }

            public virtual void RaisePostDataChangedEvent()
            {
                if (internalHandler != null)
                    internalHandler.RaisePostDataChangedEvent();
            }

            #endregion

            #region Backing Fields

            /// <summary>
            /// Null when the inner control is not a label; Render checks it before writing the
            /// placeholder.
            /// </summary>
            private Label _label;
            private DatasheetControl _depends;
            protected short tabIndex;
            /// <summary>
            /// _isUpdateable holds the folder's cached answer, and _updateableHandled records that
            /// a query succeeded.
            /// </summary>
            private Boolean _isUpdateable;
            private Boolean _updateableHandled;
            /// <summary>
            /// Set on the first preventObligatoryViolation call so that a violation is reported at
            /// most once.
            /// </summary>
            private Boolean _obligatoryViolationRegistered;
            private string _lastValue;
            #endregion
        }

        /// <summary>
        /// Read-only display that uses the base label throughout.
        /// </summary>
        protected sealed class LabelField : DatasheetControl
        {
            public LabelField(DatasheetPage page, DatasheetView.Field field)
                : base(page, field)
            {
            }
        }

        /// <summary>
        /// Common base for the field kinds that createWebControls gives tab indices.
        /// </summary>
        protected abstract class EditableField : DatasheetControl
        {
            protected EditableField(DatasheetPage page, DatasheetView.Field field)
                : base(page, field)
            {
            }
        }

        /// <summary>
        /// When the field is updateable, shows a DropDownList that posts back on selection;
        /// otherwise it falls back to a label whose value is mapped through the list in
        /// OnPreRender.
        /// </summary>
        protected class DropDownField : EditableField
        {
            private DropDownList _list;

            /// <summary>
            /// Assigns both the typed list and internalControl, so the list becomes the rendered
            /// child.
            /// </summary>
            protected DropDownList internalList
            {
                get
                {
                    return _list;
                }
                set
                {
                    internalControl = _list = value;
                }
            }

            public DropDownField(
                DatasheetPage page, DatasheetView.Field field)
                : base(page, field)
            {
            }

            /// <summary>
            /// Only the list form reports the stored tab index; the label fallback reports
            /// TABINDEX_DISABLED.
            /// </summary>
            public override short TabIndex
            {
                get
                {
                    if (internalList == null)
                        return base.TabIndex;
                    return tabIndex;
                }
                set
                {
                    base.TabIndex = value;
                }
            }

            /// <summary>
            /// Called from the base constructor, so IsFieldUpdateable is evaluated with the record
            /// copied just before.
            /// </summary>
            protected override void initInternalControl()
            {
                if (IsFieldUpdateable)
                {
                    internalList = new DropDownList();
                    // AutoPostBack posts back on every selection change, which reaches
                    // controlChanged through OnLoad's handler.
                    internalList.AutoPostBack = true;
                }
                else
                {
                    base.initInternalControl();
                }
            }

            /// <summary>
            /// The getter returns the selected value of the list, or the label's text. Setting a
            /// value that is not in the list raises an ArgumentException subtype, and the first
            /// item is selected instead.
            /// </summary>
            public override String Value
            {
                get
                {
                    return internalList == null ? base.Value : internalList.SelectedValue;
                }
                set
                {
                    try
                    {
                        if (internalList != null)
                            internalList.SelectedValue = value;
                        else
                            base.Value = value;
                    }
                    catch (ArgumentException)
                    {
                        internalList.SelectedIndex = 0;
                    }
                }
            }

            /// <summary>
            /// The handler is attached on each request, in OnLoad, before postback change events
            /// are raised.
            /// </summary>
            protected override void OnLoad(EventArgs e)
            {
                base.OnLoad(e);
                if (internalList != null)
                    internalList.SelectedIndexChanged += new EventHandler(controlChanged);
            }

            /// <summary>
            /// The list is refilled from the folder for the edit format, and the record text is
            /// added as the first item when it is missing. For example, items "A" and "B" with
            /// record text "C" become "C", "A", "B", with "C" selected and stored as LastValue.
            /// </summary>
            protected override void DoUpdate()
            {
                base.DoUpdate();
                if (internalList == null)
                    return;
                // Clearing first stops repeated reloads in OnPreRender from duplicating items.
                clearItems();
                GlobalFunctions.fillListControl(internalList, internalFolder, internalField.EditFormat);

                string value = Text;
                // check if value is not part of the list
                if (internalList.Items.FindByValue(value) == null)
                    internalList.Items.Insert(0, new ListItem(value));
                // The chained assignment gives LastValue the record text itself, not the list's
                // selected value.
                LastValue = Value = value;
            }

            protected virtual void clearItems()
            {
                if (internalList != null)
                    internalList.Items.Clear();
            }

            /// <summary>
            /// An empty Height leaves the list at its natural height in RenderChildren; a label
            /// fallback gets 16 pixels instead.
            /// </summary>
            protected override Unit Height
            {
                get
                {
                    return Unit.Empty;
                }
            }

            /// <summary>
            /// Runs the base refresh first. Only the label fallback then maps its stored value
            /// through the list definition, and it keeps the value when getListValue returns false.
            /// </summary>
            protected override void OnPreRender(EventArgs e)
            {
                //We need to substiute the DropDownFields each time, because otherwise dependent controls does not work.
                //Cause tabIndex is set (again) to zero with the Dependent.Updated event.

                base.OnPreRender(e);
                if (internalList != null)
                    return;
                // newValue is filled by getListValue and used only when that call returns true.
                string newValue = null;
                if (GlobalFunctions.getListValue(
                    Value, internalFolder, internalField.EditFormat, ref newValue))
                    Value = newValue;
            }

            /// <summary>
            /// Null for the label fallback, so no post data is forwarded in that case.
            /// </summary>
            protected override IPostBackDataHandler internalHandler
            {
                get { return internalList; }
            }
        }

        /// <summary>
        /// Same structure as DropDownField, built on EditableDropDownList, whose text changes
        /// trigger updates; the record value is shown even when it is not one of the items.
        /// </summary>
        protected sealed class EditDropDownField : EditableField
        {
            private EditableDropDownList _list;

            private EditableDropDownList internalList
            {
                get
                {
                    return _list;
                }
                set
                {
                    internalControl = _list = value;
                }
            }

            public EditDropDownField(
                DatasheetPage page, DatasheetView.Field field)
                : base(page, field)
            {
            }

            /// <summary>
            /// Only the editable list reports its stored tab index; the label fallback reports
            /// TABINDEX_DISABLED.
            /// </summary>
            public override short TabIndex
            {
                get
                {
                    if (internalList == null)
                        return base.TabIndex;
                    return tabIndex;
                }
                set
                {
                    base.TabIndex = value;
                }
            }

            protected override Unit Height
            {
                get
                {
                    return Unit.Empty;
                }
            }

            /// <summary>
            /// Called from the base constructor; non-updateable fields get the base label instead
            /// of the editable list.
            /// </summary>
            protected override void initInternalControl()
            {
                if (IsFieldUpdateable)
                {
                    internalList = new EditableDropDownList();
                    internalList.AutoPostBack = true;
                }
                else
                {
                    base.initInternalControl();
                }
            }

            /// <summary>
            /// Reads and writes the list's own Value when it exists, otherwise the HTML-encoded
            /// label text.
            /// </summary>
            public override String Value
            {
                get
                {
                    return internalList == null ? base.Value : internalList.Value;
                }
                set
                {
                    if (internalList != null)
                        internalList.Value = value;
                    else
                        base.Value = value;
                }
            }

            private void clearItems()
            {
                if (internalList == null)
                    return;
                internalList.ClearItems();
            }

            /// <summary>
            /// TextChanged is attached on each request, in OnLoad, so edits reach controlChanged.
            /// </summary>
            protected override void OnLoad(EventArgs e)
            {
                base.OnLoad(e);
                if (internalList != null)
                    internalList.TextChanged += new EventHandler(controlChanged);
            }

            /// <summary>
            /// Items are refilled from the folder for the edit format, and the record text becomes
            /// both the shown value and LastValue, so no write follows unless the user edits.
            /// </summary>
            protected override void DoUpdate()
            {
                base.DoUpdate();
                if (internalList == null)
                    return;
                clearItems();
                GlobalFunctions.fillEditableListControl(internalList.List, internalFolder, internalField.EditFormat);
                Value = LastValue = Text;
            }

            /// <summary>
            /// Only the label fallback maps its value through the list definition after the base
            /// refresh.
            /// </summary>
            protected override void OnPreRender(EventArgs e)
            {

                base.OnPreRender(e);
                if (internalList != null)
                    return;
                string newValue = null;
                if (GlobalFunctions.getListValue(
                    Value, internalFolder, internalField.EditFormat, ref newValue))
                    Value = newValue;
            }

            /// <summary>
            /// Null for the label fallback, so no post data is forwarded in that case.
            /// </summary>
            protected override IPostBackDataHandler internalHandler
            {
                get { return internalList; }
            }
        }

        /// <summary>
        /// A text box with optional client-side character filtering. On blur, client script posts
        /// back to this panel when the value differs from the rendered lastvalue.
        /// RaisePostBackEvent then strips characters not allowed by the edit format and writes the
        /// value through UpdateField.
        /// </summary>
        protected class InputField : EditableField, IPostBackEventHandler
        {
            private TextBox _input;

            protected TextBox internalInput
            {
                get
                {
                    return _input;
                }
                set
                {
                    internalControl = _input = value;
                }
            }

            /// <summary>
            /// Chosen in initInternalControl and added to the panel in OnLoad; null for formats
            /// without filtering.
            /// </summary>
            protected AjaxControlToolkit.ExtenderControlBase _extender;

            public InputField(
                DatasheetPage page, DatasheetView.Field field)
                : base(page, field)
            {
                // preRenderField runs when PreRender is raised, after OnPreRender has reloaded the
                // value, so lastvalue carries the refreshed text.
                this.PreRender += preRenderField;
            }

            /// <summary>
            /// Reports the stored tab index once the text box exists, and TABINDEX_DISABLED before
            /// that.
            /// </summary>
            public override short TabIndex
            {
                get
                {
                    if (internalInput == null)
                        return base.TabIndex;
                    return tabIndex;
                }
                set
                {
                    base.TabIndex = value;
                }
            }

            private const string floatExpression = @"[-+]?([0-9]*\.)?[0-9]+";
            /// <summary>
            /// Each non-prefixed pattern is a negated character class; getValidValue deletes every
            /// match, leaving only the allowed characters.
            /// </summary>
            private const string nonFloatExpression = @"[^-+0-9\.]";
            private const string integerExpression = @"[-+]?[0-9]+";
            private const string nonIntegerExpression = @"[^-+0-9]";
            private const string nonBothExpression = @"[^a-zA-Z]";
            private const string nonUpperExpression = @"[^A-Z]";
            private const string variousUpperExpression = @"[A-Z0-9]*";
            private const string nonVariousUpperExpression = @"[^A-Z0-9]";

            /// <summary>
            /// The input is trimmed and matched case-sensitively: "n" or "N" is doubleFloat and "0"
            /// is integerFloat, while "x" and any unlisted code is bothCases. For example, " A "
            /// gives onlyUppers and "a" gives anyCase. A null value throws NullReferenceException.
            /// </summary>
            public static FieldFormat GetEditFormat(string value)
            {
                switch (value.Trim())
                {
                    case "d":
                    case "D":
                        return FieldFormat.dateField;
                    case "n":
                    case "N":
                        return FieldFormat.doubleFloat;
                    case "X":
                        return FieldFormat.variousUppers;
                    case "a":
                        return FieldFormat.anyCase;
                    case "A":
                        return FieldFormat.onlyUppers;
                    case "0":
                        return FieldFormat.integerFloat;
                    case "x":
                    default:
                        return FieldFormat.bothCases;
                }
            }

            /// <summary>
            /// Recomputed from the configuration on each access.
            /// </summary>
            public FieldFormat EditFormat
            {
                get
                {
                    return GetEditFormat(internalField.EditFormat);
                }
            }

            /// <summary>
            /// True only when XPosition and YPosition are 0 and Width and Height are zero or below,
            /// since both sizes must come out as 100%.
            /// </summary>
            private Boolean IsFullscreen
            {
                get { return (Width == Unit.Percentage(100) && Height == Unit.Percentage(100)); }
            }

            /// <summary>
            /// A TextBox is always created, including for non-updateable fields, which become
            /// read-only. Updateable fields get a filter extender that matches the format: digits
            /// plus "+-." for doubleFloat, digits plus "+-" for integerFloat, uppercase letters,
            /// uppercase letters and digits, or any letters. bothCases and dates get no filter.
            /// </summary>
            protected override void initInternalControl()
            {
                internalInput = new TextBox();

                int fieldLength = -1;
                int fieldDec = -1;
                // Both values stay -1 when the length or decimal count cannot be read.
                GetFieldLength(ref fieldLength, ref fieldDec);

                // Called during the base constructor, so this reads updateability through the
                // record copied just before.
                if (IsFieldUpdateable)
                {
                    switch (EditFormat)
                    {
                        case FieldFormat.doubleFloat:
                            FilteredTextBoxExtender floatFilter = new FilteredTextBoxExtender();
                            floatFilter.FilterType = FilterTypes.Custom | FilterTypes.Numbers;
                            floatFilter.ValidChars = "+-.";
                            _extender = floatFilter;
                            break;
                        case FieldFormat.integerFloat:
                            FilteredTextBoxExtender integerFilter = new FilteredTextBoxExtender();
                            integerFilter.FilterType = FilterTypes.Custom | FilterTypes.Numbers;
                            integerFilter.ValidChars = "+-";
                            _extender = integerFilter;
                            break;
                        case FieldFormat.onlyUppers:
                            FilteredTextBoxExtender upperFilter = new FilteredTextBoxExtender();
                            upperFilter.FilterType = FilterTypes.UppercaseLetters;
                            _extender = upperFilter;
                            break;
                        case FieldFormat.variousUppers:
                            FilteredTextBoxExtender upperDigitFilter = new FilteredTextBoxExtender();
                            upperDigitFilter.FilterType = FilterTypes.UppercaseLetters | FilterTypes.Numbers;
                            _extender = upperDigitFilter;
                            break;
                        case FieldFormat.anyCase:
                            FilteredTextBoxExtender letterFilter = new FilteredTextBoxExtender();
                            letterFilter.FilterType = FilterTypes.LowercaseLetters | FilterTypes.UppercaseLetters;
                            _extender = letterFilter;
                            break;
                    }

                    // Only numeric formats enable client validation; the attributes below are read
                    // by the validValue script attached in OnLoad.
                    if (EditFormat == FieldFormat.doubleFloat || EditFormat == FieldFormat.integerFloat)
                    {
                        //set the attribues for validateFardDatatype.js
                        internalInput.Attributes["dovalid"] = "true";
                        internalInput.Attributes["isInteger"] = (EditFormat == FieldFormat.integerFloat).ToString();
                        // A fieldLength or decLength of "-1" tells the script that the length is
                        // unknown.
                        internalInput.Attributes["fieldLength"] = fieldLength.ToString();
                        internalInput.Attributes["decLength"] = fieldDec.ToString();
                    }
                    else
                        internalInput.Attributes["dovalid"] = "false";
                }

                // Non-updateable fields stay text boxes but are read-only and take the page's
                // background colour.
                if (!IsFieldUpdateable)
                {
                    internalInput.BackColor = internalPage.datasheetView.BackColor;
                    internalInput.ReadOnly = true;
                }

                // set different layout if multiline
                if (internalField.Height > 1 || IsFullscreen)
                {
                    // Multi-line when the configured height exceeds 1 row or the field is
                    // fullscreen; fieldMultiLine survives because setStyle only fills an empty
                    // CssClass.
                    internalInput.CssClass = "fieldMultiLine";
                    internalInput.TextMode = TextBoxMode.MultiLine;
                    if (IsFullscreen)
                    {
                        // A fullscreen field's real size comes from the 100% width and height
                        // applied in RenderChildren; Rows and Columns are only the baseline.
                        internalInput.Rows = 10;
                        internalInput.Columns = 10;
                        internalInput.Style[HtmlTextWriterStyle.Overflow] = "visible";
                    }
                    else
                    {
                        // The multi-line layout takes Rows from the configured Height and Columns
                        // from the configured Width.
                        internalInput.Rows = internalField.Height;
                        // For example, Height 4 and Width 30 give a box of 4 rows and 30 columns.
                        internalInput.Columns = internalField.Width;
                        internalInput.Style[HtmlTextWriterStyle.Overflow] = "auto";
                    }
                }
            }

            /// <summary>
            /// Reads the field's length and decimal count from the folder. Without a folder both
            /// stay -1, and a failed lookup hides the whole control and leaves them at -1; negative
            /// decimal counts become 0.
            /// </summary>
            private void GetFieldLength(ref int fieldLength, ref int fieldDec)
            {
                if (internalFolder != null)
                {
                    int fieldNo = -1;
                    try
                    {
                        fieldNo = internalFolder.GetFieldNo(internalField.FieldValue);
                    }
                    catch (Exception)
                    {
                        // The whole panel is hidden, so a field the folder does not know is not
                        // rendered.
                        this.Visible = false;
                    }

                    if (fieldNo != -1)
                    {
                        try
                        {
                            fieldLength = internalFolder.GetFieldLen(fieldNo);
                            fieldDec = internalFolder.GetFieldDec(fieldNo);
                            if (fieldDec < 0)
                                fieldDec = 0;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            /// <summary>
            /// Fullscreen fields get no border at all; others use the border or outline from the
            /// base class.
            /// </summary>
            protected override void applyBorder()
            {
                if (IsFullscreen)
                    ControlStyle.BorderStyle = BorderStyle.None;
                else
                    base.applyBorder();
            }

            /// <summary>
            /// Builds the onblur script. It compares the element's value with the lastvalue
            /// attribute written in preRenderField and, when the valid flag is 'true', posts back
            /// to this panel with an empty argument. The element is reached by its ClientID.
            /// </summary>
            private string OnBlurEvent()
            {
                StringBuilder onBlurScriptBuilder = new StringBuilder();
                onBlurScriptBuilder.AppendLine("var ele = " + internalInput.ClientID + ";");
                onBlurScriptBuilder.AppendLine("var inputValue = ele.value;");
                onBlurScriptBuilder.AppendLine("var lastvalue =ele.lastvalue");
                onBlurScriptBuilder.AppendLine("if(ele.valid == 'true' && inputValue != lastvalue){");
                // The postback targets this InputField, so the server calls RaisePostBackEvent and
                // not the text box's own handlers.
                onBlurScriptBuilder.AppendLine(this.Page.ClientScript.GetPostBackEventReference(this, String.Empty, false));
                onBlurScriptBuilder.AppendLine(";}");
                return onBlurScriptBuilder.ToString();
            }

            /// <summary>
            /// Client attributes are set again on each request, and the extender is added here,
            /// once the control has been placed in the page.
            /// </summary>
            protected override void OnLoad(EventArgs e)
            {
                base.OnLoad(e);

                // Blur posts back only when the value differs from lastvalue, so tabbing through
                // an unchanged field causes no round trip.
                internalInput.Attributes["onblur"] = OnBlurEvent();

                if (EditFormat == FieldFormat.doubleFloat || EditFormat == FieldFormat.integerFloat)
                {
                    internalInput.Attributes["onkeyup"] = "validValue('" + internalInput.ClientID + "')";
                }
                internalInput.Attributes["valid"] = "true";

                // The extender targets the text box by server ID within the same naming container;
                // its own ID is derived from the text box's ClientID.
                if (_extender != null)
                {
                    _extender.ID = internalInput.ClientID + "_extender";
                    _extender.TargetControlID = internalInput.ID;
                    ContentTemplateContainer.Controls.Add(_extender);
                }
            }

            /// <summary>
            /// The base call does nothing here because there is no label; the text box itself is
            /// loaded with the record text and the baseline.
            /// </summary>
            protected override void DoUpdate()
            {
                base.DoUpdate();
                LastValue = Text;
                Value = LastValue;
            }

            /// <summary>
            /// Reads and writes the text box directly, without the HTML encoding used by the label
            /// form.
            /// </summary>
            public override string Value
            {
                get
                {
                    return internalInput.Text;
                }
                set
                {
                    internalInput.Text = value;
                }
            }

            /// <summary>
            /// Strips characters the edit format does not allow, upper-casing first for the
            /// upper-case formats. For example, "12a.5x" as doubleFloat gives "12.5", "+3.7" as
            /// integerFloat gives "+37", and "a1-b" as variousUppers gives "A1B". bothCases and
            /// dates come back unchanged.
            /// </summary>
            private string getValidValue(string value)
            {
                string nonValidExpression = null;

                switch (EditFormat)
                {
                    case FieldFormat.doubleFloat:
                        nonValidExpression = nonFloatExpression;
                        break;

                    case FieldFormat.integerFloat:
                        nonValidExpression = nonIntegerExpression;
                        break;

                    case FieldFormat.anyCase:
                        nonValidExpression = nonBothExpression;
                        break;

                    case FieldFormat.onlyUppers:
                        value = value.ToUpper();
                        nonValidExpression = nonUpperExpression;
                        break;

                    case FieldFormat.variousUppers:
                        value = value.ToUpper();
                        nonValidExpression = nonVariousUpperExpression;
                        break;

                    default:
                        return value;
                }

                if (nonValidExpression == null)
                    return value;

                // Replace removes every match of the negated class, so the result keeps only
                // allowed characters in their original order.
                return System.Text.RegularExpressions.Regex.Replace(
                       value, nonValidExpression, String.Empty, System.Text.RegularExpressions.RegexOptions.None);
            }

            /// <summary>
            /// The value is cleaned before the base handler checks updateability and writes it, so
            /// the cleaned text is what reaches the folder.
            /// </summary>
            protected override void controlChanged(object sender, EventArgs arguments)
            {
                Value = getValidValue(Value);
                base.controlChanged(sender, arguments);
            }

            /// <summary>
            /// Writes the message attribute for client validation, made from the field name and a
            /// localized text, together with the lastvalue baseline that the onblur script compares
            /// against.
            /// </summary>
            void preRenderField(object sender, EventArgs e)
            {
                string alertMessage = internalField.FieldValue + " ";
                alertMessage += GlobalFunctions.getText("#TxGUIW090", internalUser, false) + " ";

                internalControl.Attributes["alertText"] = alertMessage;
                // Taken from the current Value after any reload, so a blur without edits does not
                // post back.
                internalControl.Attributes["lastvalue"] = Value;
            }

            protected override IPostBackDataHandler internalHandler
            {
                get
                {
                    return internalInput;
                }
            }

            /// <summary>
            /// The event argument is ignored; any postback aimed at this control is treated as a
            /// change.
            /// </summary>
            public void RaisePostBackEvent(string eventArgument)
            {
                controlChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Date text field that shows a calendar popup when the field is updateable. The text is
        /// converted to a DateTime before it is written to the folder.
        /// </summary>
        protected sealed class DateInputField : InputField
        {
            public DateInputField(
            DatasheetPage page, DatasheetView.Field field)
                : base(page, field)
            { }

            public override short TabIndex
            {
                get
                {
                    if (internalInput == null)
                        return base.TabIndex;
                    return tabIndex;
                }
                set
                {
                    base.TabIndex = value;
                }
            }

            /// <summary>
            /// Only string values are converted; values of any other type are passed on unchanged.
            /// </summary>
            protected override void updateFolder(object value)
            {
                string sval = value as string;
                if (sval != null)
                    value = Utils.convertToDateTime(sval);
                base.updateFolder(value);
            }

            /// <summary>
            /// Updateable fields get a plain TextBox with a calendar extender, which
            /// InputField.OnLoad attaches. Non-updateable fields go through InputField's setup and
            /// end up as a read-only text box without a filter.
            /// </summary>
            protected override void initInternalControl()
            {
                if (IsFieldUpdateable)
                {
                    internalInput = new TextBox();

                    // Picking a date calls the client function closeCalendar.
                    CalendarExtender calExt = new CalendarExtender();
                    calExt.CssClass = "mycalendar";
                    calExt.OnClientDateSelectionChanged = "closeCalendar";
                    _extender = calExt;
                }
                else
                {
                    base.initInternalControl();
                }
            }
        }

        /// <summary>
        /// Checkbox bound to a boolean-like record value; it posts back on every toggle, and the
        /// value is written through controlChanged.
        /// </summary>
        protected sealed class CheckBoxField : EditableField
        {
            private CheckBox _box;

            private CheckBox internalBox
            {
                get
                {
                    return _box;
                }
                set
                {
                    internalControl = _box = value;
                }
            }

            public CheckBoxField(
                DatasheetPage page, DatasheetView.Field field)
                : base(page, field)
            {
            }

            public override short TabIndex
            {
                get
                {
                    if (internalBox == null)
                        return base.TabIndex;
                    return tabIndex;
                }
                set
                {
                    base.TabIndex = value;
                }
            }

            /// <summary>
            /// The value is "True" or "False"; the setter parses text through
            /// Utils.validateBoolValue with false as the default.
            /// </summary>
            public override string Value
            {
                get { return internalBox.Checked.ToString(); }
                set { internalBox.Checked = Utils.validateBoolValue(value, false); }
            }

            /// <summary>
            /// The checkbox is always created so that Value and postback handling work.
            /// </summary>
            protected override void initInternalControl()
            {
                internalBox = new CheckBox();
                internalBox.AutoPostBack = true;
                // Non-updateable fields then render the base label, which shows the record text,
                // while the checkbox stays out of the rendered tree.
                if (!IsFieldUpdateable)
                    base.initInternalControl();
            }

            protected override void OnLoad(EventArgs e)
            {
                base.OnLoad(e);

                // Attached in both forms because the checkbox always exists; controlChanged writes
                // only when the field is updateable.
                internalBox.CheckedChanged += new EventHandler(controlChanged);
            }

            /// <summary>
            /// For a non-updateable field the base call fills the label; in both forms the trimmed
            /// text then sets the box.
            /// </summary>
            protected override void DoUpdate()
            {
                base.DoUpdate();
                // The record text is trimmed, so surrounding blanks do not affect the checked
                // state. LastValue takes the box's own form ("True"/"False"), so a record that
                // holds 1 or Y is not written back when nothing was changed.
                Value = Text.Trim();
                // LastValue is read back from the box after parsing, not taken from the raw text.
                LastValue = Value;
            }

            /// <summary>
            /// Returns the checkbox in both forms, including when the label is what gets rendered.
            /// </summary>
            protected override IPostBackDataHandler internalHandler
            {
                get { return internalBox; }
            }
        }

        /// <summary>
        /// Display-only image whose URL is built from the substituted field text; it is hidden when
        /// no URL results.
        /// </summary>
        protected class ImageField : DatasheetControl
        {
            private System.Web.UI.WebControls.Image _image;

            private System.Web.UI.WebControls.Image internalImage
            {
                get
                {
                    return _image;
                }
                set
                {
                    internalControl = _image = value;
                }
            }

            public ImageField(
                DatasheetPage page, DatasheetView.Field field)
                : base(page, field)
            {
            }

            protected override void initInternalControl()
            {
                internalImage = new System.Web.UI.WebControls.Image();
                // On load the client calls fixPNG(this, true) for the image element.
                internalImage.Attributes.Add("onload", "fixPNG(this, true)");
            }

            /// <summary>
            /// Empty Height and Width keep the image at its natural size, and as the inner control
            /// is not a Label it gets no 16 pixel height either.
            /// </summary>
            protected override Unit Height
            {
                get
                {
                    return Unit.Empty;
                }
            }

            protected override Unit Width
            {
                get
                {
                    return Unit.Empty;
                }
            }

            /// <summary>
            /// The base call does nothing here because there is no label. The URL becomes both
            /// LastValue and ImageUrl, so UpdateField sees no change and nothing is written.
            /// </summary>
            protected override void DoUpdate()
            {
                base.DoUpdate();
                // The text is substituted through the user before being turned into a URL,
                // together with the size argument 16 and the page.
                LastValue = Utils.getImageUrl(internalPage.WebUser.Substitute(Text), 16, internalPage, internalPage.WebUser);
                internalImage.ImageUrl = LastValue;
                internalImage.AlternateText = "image";
                // The image is rendered only when the URL is non-empty.
                internalImage.Visible = internalImage.ImageUrl != null && internalImage.ImageUrl.Length > 0;
            }

            /// <summary>
            /// Null is stored and returned as an empty string, so that comparing it with ImageUrl,
            /// which returns "" when unset, does not count as a change.
            /// </summary>
            protected override string LastValue
            {
                get
                {
                    if (base.LastValue == null)
                        base.LastValue = String.Empty;
                    return base.LastValue;
                }
                set
                {
                    if (value == null)
                        value = String.Empty;
                    base.LastValue = value;
                }
            }

            /// <summary>
            /// Only the getter is overridden; assignments still go to the base setter, which finds
            /// no label and does nothing, so ResetValue has no effect on images.
            /// </summary>
            public override string Value
            {
                get
                {
                    return internalImage.ImageUrl;
                }
            }
        }

        /// <summary>
        /// Behaves exactly like ImageField; createWebControls uses it for the picture edit
        /// property.
        /// </summary>
        protected sealed class PictureField : ImageField
        {

            public PictureField(
                DatasheetPage page, DatasheetView.Field field)
                : base(page, field)
            {
            }
        }
    }
}
