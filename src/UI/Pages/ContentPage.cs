using System;
using System.IO;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Autodesk.Productstream.Compass.Webserver.Application;
using Autodesk.Productstream.Compass.Webserver.ComInterop;
using View = Autodesk.Productstream.Compass.Webserver.Configuration.WebViews.View;

namespace Autodesk.Productstream.Compass.Webserver.UI.Pages
{
    /// <summary>
    /// The base of the pages that show a view: builds the html, head, body and form, finds the
    /// session's element for ?id= and refreshes it before the body content is made.
    /// </summary>
    public class ContentPage : Page
    {
        protected HtmlHead pageHead;
        protected WebControl pageBody;
        protected HtmlForm pageForm;
        private ContentElement viewElement;

        protected WebApplication ClientApplication
        {
            get { return Session[WebApplication.SessionKey] as WebApplication; }
        }

        /// <summary>
        /// The session's element for ?id=, or null.
        /// </summary>
        public ContentElement ViewElement
        {
            get
            {
                int id;
                if (viewElement == null && ClientApplication != null && Int32.TryParse(Request.QueryString["id"], out id))
                    viewElement = ClientApplication.GetElement(id) as ContentElement;
                return viewElement;
            }
        }

        public View WebView
        {
            get { return ViewElement == null ? null : ViewElement.View; }
        }

        public WebUser WebUser
        {
            get { return ClientApplication.User; }
        }

        public virtual IWebFolder Folder
        {
            get { return ViewElement == null ? null : ViewElement.Folder; }
        }

        public bool IsBrowserIE6
        {
            get { return Request.Browser.Browser == "IE" && Request.Browser.MajorVersion == 6; }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            HtmlGenericControl html = new HtmlGenericControl("html");
            pageHead = new HtmlHead();
            pageBody = new WebControl(HtmlTextWriterTag.Body);
            pageForm = new HtmlForm();
            pageForm.ID = "pageForm";
            Controls.Add(new LiteralControl("<!DOCTYPE html>\n"));
            Controls.Add(html);
            html.Controls.Add(pageHead);
            html.Controls.Add(pageBody);
            pageBody.Controls.Add(pageForm);
            pageForm.Controls.Add(new ScriptManager());
        }

        /// <summary>
        /// Writes the page without indenting, which would add white space to the text of a textarea.
        /// </summary>
        protected override HtmlTextWriter CreateHtmlTextWriter(TextWriter tw)
        {
            return new HtmlTextWriter(tw, String.Empty);
        }

        /// <summary>
        /// Runs after the derived page's OnInit, so that it has set its fields.
        /// </summary>
        protected override void OnInitComplete(EventArgs e)
        {
            if (ViewElement != null)
                ViewElement.DoRefresh();
            createHeadContent(pageHead);
            createBodyContent(pageBody);
            base.OnInitComplete(e);
        }

        protected virtual void createHeadContent(Control control)
        {
        }

        protected virtual void createBodyContent(Control control)
        {
        }

        public void AddStyleSheet(string file)
        {
            HtmlLink link = new HtmlLink();
            link.Href = file;
            link.Attributes["rel"] = "stylesheet";
            link.Attributes["type"] = "text/css";
            pageHead.Controls.Add(link);
        }

        public void RegisterJavaScriptFile(string key, string file)
        {
            ClientScript.RegisterClientScriptInclude(key, ResolveUrl(file));
        }

        /// <summary>
        /// Hands a right click on the control to the context menu of the frame around the page,
        /// when there is one.
        /// </summary>
        public void RegisterContextMenuClickScript(WebControl control, int recordId)
        {
            int id = ViewElement == null ? -1 : ViewElement.StructureId;
            control.Attributes["oncontextmenu"] =
                "try { return top.contextMenuClick(event, " + id + ", " + recordId + "); } catch (e) { return true; }";
        }
    }
}
