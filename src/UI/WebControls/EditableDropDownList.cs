/*
 * Renders one text input linked through its list attribute to a datalist of the List items, so the
 * browser offers those items while still accepting any typed text. The input's name is UniqueID,
 * so on postback ASP.NET passes that key to LoadPostData. LoadPostData stores the posted text in
 * Value and returns true only when the text changed. ASP.NET then calls RaisePostDataChangedEvent,
 * which raises TextChanged. With AutoPostBack, the input's onchange posts the form back with this
 * control as the event target.
 */
using System;
using System.Collections.Specialized;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Autodesk.Productstream.Compass.Webserver.UI.WebControls
{
    /// <summary>
    /// A text box that takes typed text or a pick from its list.
    /// </summary>
    public class EditableDropDownList : WebControl, IPostBackDataHandler
    {
        private readonly ListItemCollection list = new ListItemCollection();

        public string Value { get; set; }

        public ListItemCollection List
        {
            get { return list; }
        }

        public bool AutoPostBack { get; set; }

        public event EventHandler TextChanged;

        public void ClearItems()
        {
            list.Clear();
        }

        protected override void Render(HtmlTextWriter writer)
        {
            AddAttributesToRender(writer);
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, Value);
            // The list attribute must equal the datalist id written below, or the browser shows no
            // suggestions.
            writer.AddAttribute("list", ClientID + "_list");
            if (AutoPostBack)
                writer.AddAttribute(HtmlTextWriterAttribute.Onchange, Page.ClientScript.GetPostBackEventReference(this, String.Empty));
            writer.RenderBeginTag(HtmlTextWriterTag.Input);
            writer.RenderEndTag();

            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "_list");
            writer.RenderBeginTag("datalist");
            // Each option carries item.Value as its value and the encoded item.Text as its label;
            // picking an option puts its value, not its label, into the box.
            foreach (ListItem item in list)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Value, item.Value);
                writer.RenderBeginTag(HtmlTextWriterTag.Option);
                writer.WriteEncodedText(item.Text);
                writer.RenderEndTag();
            }
            writer.RenderEndTag();
        }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            string posted = postCollection[postDataKey];
            // A missing key leaves Value as it was; posting "Roads" while Value is already "Roads"
            // returns false, so TextChanged is not raised.
            if (posted == null || posted == Value)
                return false;
            Value = posted;
            return true;
        }

        public void RaisePostDataChangedEvent()
        {
            if (TextChanged != null)
                TextChanged(this, EventArgs.Empty);
        }
    }
}
