/*
 * Makes the session's elements nodes of the application document, so parents, children and
 * ancestors come from the XML tree. Each element registers with the application when it is created
 * and gets the next index as its structure id. Notifications pass down to the children. Child
 * changes and configuration lookups go up through the parents to the application. Dispose handles
 * the children before the element's own OnDispose.
 */
using System;
using System.Xml;
using Autodesk.Productstream.Compass.Webserver.ComInterop;
using Autodesk.Productstream.Compass.Webserver.Configuration;

namespace Autodesk.Productstream.Compass.Webserver.Application
{
    /// <summary>
    /// An element of the session's application document.
    /// </summary>
    public class WebElement : XmlElement, IWebViewBase
    {
        private readonly int structureId;

        public WebElement(string type, WebApplication application)
            : base(String.Empty, type, String.Empty, application)
        {
            // Register appends to the application's list, so ids run 0, 1, 2 and so on in creation
            // order, and GetElement finds an element by that index.
            structureId = application.Register(this);
        }

        public WebElement(string type, WebElement parent)
            : this(type, parent.Application)
        {
            // The chained constructor registers the element before it is appended, so the element
            // has its id before it is in the tree.
            parent.AppendChild(this);
        }

        public WebElement Parent
        {
            get { return ParentNode as WebElement; }
        }

        IWebViewBase IWebViewBase.Parent
        {
            get { return Parent; }
        }

        public WebApplication Application
        {
            get { return (WebApplication)OwnerDocument; }
        }

        /// <summary>
        /// The unique id of the element, the pages' ?id=.
        /// </summary>
        public int StructureId
        {
            get { return structureId; }
        }

        public XmlNodeList AncestorOrSelf
        {
            get { return SelectNodes("ancestor-or-self::*"); }
        }

        public virtual void NotifyChildChanged(IWebViewBase child)
        {
            if (Parent != null)
                Parent.NotifyChildChanged(this);
        }

        public virtual IWebSelection get_Focus(IWebViewBase view)
        {
            throw new InvalidOperationException("The element " + StructureId + " has no focus");
        }

        public virtual WebConfigurationComponent GetConfiguration(string TypeString)
        {
            // Climbs to the root, whose Parent is null because its parent node is the document,
            // and reads the configuration file there; an override on the way can answer first.
            return Parent == null ? Application.GetConfiguration(TypeString) : Parent.GetConfiguration(TypeString);
        }

        /// <summary>
        /// Passes the notification on to the child elements.
        /// </summary>
        public virtual void NotifyAction(NotifyOperator Operation, string TableName, int RecID)
        {
            foreach (XmlNode node in ChildNodes)
            {
                WebElement child = node as WebElement;
                if (child != null)
                    child.NotifyAction(Operation, TableName, RecID);
            }
        }

        protected virtual void OnDispose()
        {
        }

        internal void Dispose()
        {
            foreach (XmlNode node in ChildNodes)
            {
                WebElement child = node as WebElement;
                if (child != null)
                    child.Dispose();
            }
            // Children are disposed first, depth first, so an element's OnDispose runs after all
            // of its descendants'.
            OnDispose();
        }
    }
}
