/*
 * Binds a configured view to a data-server folder and holds the selection its where statement
 * yields. The where is substituted through the parent element's active record, so a child view
 * lists what belongs to the record its parent shows. Focus replaces the where with a key match and
 * marks the child elements for update. DoRefresh, run before a page is made, consumes that pending
 * state: an update drops the selection so that the next read of folderSelection queries again, and
 * a refresh only sets RefreshNeeded.
 */
using System;
using System.Xml;
using Autodesk.Productstream.Compass.Webserver.ComInterop;
using Autodesk.Productstream.Compass.Webserver.Configuration.WebViews;

namespace Autodesk.Productstream.Compass.Webserver.Application
{
    /// <summary>
    /// The pending work that DoRefresh consumes; it is reset to STATE_NONE once handled.
    /// </summary>
    public enum UpdateStates
    {
        STATE_NONE,
        STATE_UPDATE,
        STATE_REFRESH
    }

    /// <summary>
    /// An element that shows the records of a folder, selected by the view's where statement.
    /// </summary>
    public class ContentElement : WebElement
    {
        private readonly View view;
        /// <summary>
        /// Looked up by the view's folder name on the first read of Folder and kept after that.
        /// </summary>
        private IWebFolder folder;
        private IWebSelection selection;
        // the where statement the held selection was built with
        private string selectionWhere;
        /// <summary>
        /// Set by Focus; while it is non-null it replaces the configured where entirely and needs
        /// no parent record.
        /// </summary>
        private string substitutedWhere;

        /// <summary>
        /// Set on the child elements by Focus and read by DoRefresh.
        /// </summary>
        protected UpdateStates dataRefresh = UpdateStates.STATE_NONE;

        public ContentElement(string type, WebElement parent, View view)
            : base(type, parent)
        {
            this.view = view;
        }

        public View View
        {
            get { return view; }
        }

        /// <summary>
        /// The name of the view.
        /// </summary>
        public new string Name
        {
            get { return view.Name; }
        }

        public string PageName { get; protected set; }

        public bool RefreshNeeded { get; set; }

        public bool IsLastActiveView
        {
            // Compared by reference with the application's single LastActiveView, so at most one
            // element per session holds it.
            get { return Application.LastActiveView == this; }
            set
            {
                // False clears the application's value only when this element holds it, so it
                // never unsets another view.
                if (value)
                    Application.LastActiveView = this;
                else if (IsLastActiveView)
                    Application.LastActiveView = null;
            }
        }

        public virtual bool needsScrollbars
        {
            get { return false; }
        }

        public IWebFolder Folder
        {
            get
            {
                if (folder == null)
                    folder = Application.Server.GetFolder(view.FolderName);
                return folder;
            }
        }

        protected string DBWhere
        {
            get { return view.DBWhere; }
        }

        /// <summary>
        /// The where statement substituted with the parent record; throws without one.
        /// </summary>
        protected virtual string SubstitutedWhere
        {
            get
            {
                if (substitutedWhere != null)
                    return substitutedWhere;
                // An empty where needs no parent record, and String.Empty makes Folder.Select
                // match all records.
                if (String.IsNullOrEmpty(DBWhere))
                    return String.Empty;
                IWebRecord parentRecord = ParentRecord;
                if (parentRecord == null)
                    throw new InvalidOperationException("No parent record for the where statement of " + Name);
                // Each #(NAME) token takes its value from the parent's folder, which is positioned
                // on the parent's active record.
                return parentRecord.Folder.Substitute(DBWhere);
            }
            set
            {
                substitutedWhere = value;
            }
        }

        protected virtual bool HasWhereStatementChanged
        {
            // With no selection built yet, selectionWhere is null, so any where counts as changed;
            // this can throw like SubstitutedWhere when there is no parent record.
            get { return SubstitutedWhere != selectionWhere; }
        }

        /// <summary>
        /// The selection of the where statement, queried on first read.
        /// </summary>
        protected IWebSelection folderSelection
        {
            get
            {
                if (selection == null)
                {
                    // The where is read once and stored with the selection, so
                    // HasWhereStatementChanged compares against exactly what was queried.
                    string where = SubstitutedWhere;
                    selection = Folder.Select(where);
                    selectionWhere = where;
                }
                return selection;
            }
            set
            {
                selection = value;
                // Clearing the selection also forgets its where; a non-null selection keeps the
                // old where.
                if (value == null)
                    selectionWhere = null;
            }
        }

        protected bool isFolderSelectionCreated
        {
            get { return selection != null; }
        }

        protected virtual IWebRecord ActiveRecord
        {
            // The first record of the selection, or null when the selection is empty; child
            // elements see this as their parent record.
            get { return folderSelection.Count == 0 ? null : folderSelection.GetRecordAt(0); }
            set
            {
                // A record is focused through its AIMKEY value; null leaves the focus unchanged.
                if (value != null)
                    Focus(Convert.ToInt32(value.GetValue("AIMKEY")));
            }
        }

        public virtual IWebRecord ParentRecord
        {
            get
            {
                ContentElement parent = Parent as ContentElement;
                // Only a ContentElement parent supplies a record; any other parent gives null,
                // which makes SubstitutedWhere throw when a where is configured.
                return parent == null ? null : parent.ActiveRecord;
            }
        }

        public override IWebSelection get_Focus(IWebViewBase pView)
        {
            return folderSelection;
        }

        public virtual IWebSelection get_Selected(IWebViewBase pView)
        {
            return folderSelection;
        }

        public virtual IWebSelection get_Shown()
        {
            return folderSelection;
        }

        /// <summary>
        /// Moves the focus to the record and makes the child elements requery on their next refresh.
        /// </summary>
        public virtual void Focus(int RecID)
        {
            // For example, RecID 42 gives the where AIMKEY=42, so the next query selects just that
            // record and it becomes ActiveRecord.
            SubstitutedWhere = "AIMKEY=" + RecID;
            folderSelection = null;
            // The children are only marked here; each one queries again on its own DoRefresh, when
            // its ParentRecord is the newly focused record.
            foreach (XmlNode node in ChildNodes)
            {
                ContentElement child = node as ContentElement;
                if (child != null)
                    child.dataRefresh = UpdateStates.STATE_UPDATE;
            }
        }

        /// <summary>
        /// STATE_UPDATE requeries, STATE_REFRESH only redraws. Returns whether it requeried.
        /// </summary>
        public virtual bool DoRefresh()
        {
            if (dataRefresh == UpdateStates.STATE_UPDATE)
            {
                DoUpdate();
                return true;
            }
            if (dataRefresh == UpdateStates.STATE_REFRESH)
            {
                dataRefresh = UpdateStates.STATE_NONE;
                RefreshNeeded = true;
            }
            return false;
        }

        public virtual void DoUpdate()
        {
            // The query waits for the next read of folderSelection, which uses the current
            // SubstitutedWhere.
            folderSelection = null;
            dataRefresh = UpdateStates.STATE_NONE;
            RefreshNeeded = true;
        }

        protected virtual void doInsert(int recordId)
        {
        }
    }
}
