using Autodesk.Productstream.Compass.Webserver.Configuration;
using Autodesk.Productstream.Compass.Webserver.Configuration.WebViews;
using Autodesk.Productstream.Compass.Webserver.ComInterop;
using Autodesk.Productstream;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System;
using System.Xml;

using WebViewBase = Autodesk.Productstream.Compass.Webserver.ComInterop.IWebViewBase;
using WebSelection = Autodesk.Productstream.Compass.Webserver.ComInterop.IWebSelection;
using WebRecord = Autodesk.Productstream.Compass.Webserver.ComInterop.IWebRecord;

using Autodesk.Productstream.Compass.Webserver;

namespace Autodesk.Productstream.Compass.Webserver.Application
{
    /// <summary>
    /// The Datasheet Element.
    /// </summary>
    public class DatasheetElement : ContentElement
    {
        DatasheetView datasheetView;

        string _substitutedWhere = null;

        /// <summary>
        /// instantiates the element
        /// </summary>
        /// <param name="view">view configuration</param>
        /// <param name="parentElement"></param>
        public DatasheetElement(WebElement parentElement, DatasheetView view)
            : base("Datasheet", parentElement, view)
        {
            datasheetView = view;
            PageName = "datasheet.aspx";
            dataRefresh = UpdateStates.STATE_UPDATE;
        }


        protected override void doInsert(int recordId)
        {
            // nothing to do, the insert notify is called by WebEdit on insert mode
        }


        public IList<DatasheetView.Field> Fields
        {
            get { return datasheetView.Fields; }
        }


        protected override void OnDispose()
        {
            base.OnDispose();
            datasheetView = null;
        }

        public override bool needsScrollbars
        {
            get { return true; }
        }


        /// <summary>
        /// Gets the focus.
        /// </summary>
        /// <param name="pView"></param>
        /// <returns></returns>
        public override WebSelection get_Focus(WebViewBase pView)
        {
            return get_Selected(pView);
        }

        /// <summary>
        /// Gets the shown.
        ///
        /// gets the selected where, as the base folderSelection could be null
        /// if the query doesn't find an appropriate record
        /// </summary>
        public override WebSelection get_Shown()
        {
            return get_Selected(this);
        }

        /// <summary>
        /// Performs a data update)
        /// </summary>
        public override void DoUpdate()
        {
            string update_where = null;

            try
            {
                // Only probes whether the parent focus has a first record; the result is
                // discarded. If the parent selection is empty this throws, and the catch below
                // picks a fallback where statement.
                Parent.get_Focus(this).GetRecordAt(0);
                // When the where statement is unchanged, the folder selection is kept and only the
                // form is redrawn; the method returns before the requery steps below.
                if (HasWhereStatementChanged)
                {
                    update_where = SubstitutedWhere;
                }
                else
                {
                    // we just need to refresh the form as we won't need to relocate.
                    dataRefresh = UpdateStates.STATE_REFRESH;
                    DoRefresh();
                    return;
                }
            }
            catch (Exception)
            {
                // no records in selection
                if (datasheetView.DBWhere == null || datasheetView.DBWhere.Length == 0)
                    update_where = String.Empty;
                else
                    update_where = "AIMKEY=1";
            }

            if (update_where == null || update_where.Length == 0)
            {
                // The name is compared case-insensitively, so "viewnothing" also pins the view to
                // AIMKEY=1.
                if (String.Compare(Name, "VIEWNOTHING", true) == 0)
                {
                    // this forces the view to VIEWNOTHING
                    // will always force this view to select the id 1 from that index
                    update_where = "AIMKEY=1";
                }
            }

            // handles empty folders
            SubstitutedWhere = update_where;  // forces destruction..

            WebRecord rec = null;

            try
            {
                // reinit the folder
                folderSelection = null;
                // ActiveRecord reads record 0 of folderSelection, so this read rebuilds the
                // selection and throws when the where statement matches nothing.
                rec = ActiveRecord;       // reinit selection 
            }
            catch (Exception)
            {
                // On failure the where statement is reset and the selection is dropped, so the
                // element is left with no selection rather than a half-built one.
                SubstitutedWhere = String.Empty;
                // if no recs in selection, clear folder
                folderSelection = null;
            }
            // A null record leaves the state at STATE_UPDATE, so the next DoRefresh tries the
            // requery again.
            if (rec != null)
                dataRefresh = UpdateStates.STATE_NONE;
            else
                dataRefresh = UpdateStates.STATE_UPDATE;    // handles empty folderselection

            RefreshNeeded = true;
        }

        protected override bool HasWhereStatementChanged
        {
            get
            {
                // Reading this property clears the cached substituted where, so every later
                // SubstitutedWhere read recomputes from the base instead of returning a stale
                // value.
                _substitutedWhere = null;
                return base.HasWhereStatementChanged;
            }
        }

        protected override WebRecord ActiveRecord
        {
            get
            {
                // The datasheet always shows the first record of its selection; an empty selection
                // throws here instead of returning null.
                return folderSelection.GetRecordAt(0);
            }
            set
            {
                // ignore set, the ActiveRecord is always the first record in the displayed folderSelection
            }
        }

        public override WebConfigurationComponent GetConfiguration(string TypeString)
        {
            return Parent.GetConfiguration(TypeString);
        }

        #region Implementation of ViewElement

        public override WebRecord ParentRecord
        {
            get
            {
                try
                {
                    ComInterop.IWebSelection sel = Parent.get_Focus(this);
                    return sel.GetRecordAt(0);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Refresh the Datasheet. If a the folder name or where
        /// statement or an obligatory datafiedl has changed the Datasheet will
        /// perform a total refresh otherwise the form will only be refreshed form the folder
        /// </summary>
        public override bool DoRefresh()
        {
            bool doNotify = false;

            // DoUpdate can call DoRefresh again. That nested call does not come back here, because
            // DoUpdate sets STATE_REFRESH before calling it, and that state goes to
            // base.DoRefresh.
            if (dataRefresh == UpdateStates.STATE_UPDATE)
            {
                // An empty substituted where makes the next SubstitutedWhere read return an empty
                // string instead of recomputing it.
                SubstitutedWhere = String.Empty; // make sure a requery is forced!
                DoUpdate();
                try
                {
                    // Exceptions from the parent notification are swallowed so a failing parent
                    // cannot stop the update from being reported.
                    Parent.NotifyChildChanged(this);
                }
                catch (Exception)
                {
                }

                doNotify = true;
            }
            else if (dataRefresh == UpdateStates.STATE_REFRESH ||
                !IsReadOnly)
            {
                base.DoRefresh();
                doNotify = false;
            }
            return doNotify;
        }

        #endregion

        #region Implementation of IWebView

        public override void Focus(int RecID)
        {
            throw new NotImplementedException("Focus on Datasheet not implemented");
        }

        /// <summary>
        /// Returns a selection guaranteed to contain the active record (if any), regardless of statement state.
        /// </summary>
        /// <param name="pView"></param>
        /// <returns></returns>
        public override WebSelection get_Selected(WebViewBase pView)
        {
            // When no folder selection exists yet, a new selection is created on each call and is
            // not stored in folderSelection.
            if (isFolderSelectionCreated)
            {
                return folderSelection;
            }
            if (Folder == null)
            {
                throw new NullReferenceException("No folder present on Datasheet " + StructureId + ". Cannot create selection");
            }
            return Folder.CreateSelection();
        }

        #endregion

        /// <summary>
        /// Gets a string which describes the active dataselection
        /// </summary>
        protected override string SubstitutedWhere
        {
            get
            {
                if (_substitutedWhere != null)
                    return _substitutedWhere;
                try
                {
                    // The base computation can throw when the selected record cannot be resolved;
                    // the static DBWhere is then used instead.
                    return base.SubstitutedWhere;
                }
                catch (Exception)
                {
                    // can't work out which record is selected
                    // just run the static where.
                }

                return base.DBWhere;
            }
            set
            {
                _substitutedWhere = value;
            }
        }

        bool _readonly;
        bool _readonlyHandled = false;
        /// <summary>
        /// Gets a boolean determining whether or not the view is read only
        /// </summary>
        public new bool IsReadOnly
        {
            get
            {
                if (!_readonlyHandled)
                {
                    // The assignment is intended. A view configured read-only becomes editable
                    // when it sits inside an EditWindowElement. The result is worked out once and
                    // cached, so later changes to the tree are not seen.
                    if (_readonly = datasheetView.IsReadOnly)
                    {
                        foreach (XmlNode node in AncestorOrSelf)
                        {
                            if (node is Application.EditWindowElement)
                            {
                                _readonly = false;
                                break;
                            }
                        }
                    }
                    _readonlyHandled = true;
                }
                return _readonly;
            }
        }


        /// <summary>
        /// Notifies all elements of a 
        /// new/deleted record.  If needsToContainSelection
        /// is true, this method will automatically recompute
        /// the selection.
        ///
        /// Override to do anything special.
        /// </summary>
        /// <param name="Operation"></param>
        /// <param name="TableName"></param>
        /// <param name="RecID"></param>
        public override void NotifyAction(NotifyOperator Operation, string TableName, int RecID)
        {
            // default edit form implementation

            if (Operation == NotifyOperator.NOTIFY_FORMSAVED)
            {
                // A form save is passed straight to the base and skips the obligatory-field and
                // table checks below.
                base.NotifyAction(Operation, TableName, RecID);
                return;
            }
            WebSelection fSel = null;

            try
            {
                fSel = get_Focus(this);
            }
            catch (Exception)
            {
                /* catch COM Exceptions here */
            }
            // A selection that cannot be obtained or is empty ends the notification silently.
            if (fSel == null || fSel.Count == 0)
            {
                return;
            }

            WebRecord record = fSel.GetRecordAt(0);
            switch (Operation)
            {
                case NotifyOperator.NOTIFY_OBLIGATORY:
                    // Only the first violating field is reported before the exception stops the
                    // save; later fields are not checked.
                    foreach (DatasheetView.Field fi in Fields)
                        if (fi.IsObligatoryViolation(record))
                        {
                            fi.ObligatoryViolation(record.Folder, this, String.Empty);
                            throw new COMException("Obligatory Field Violation of Field " + fi.FieldValue);
                        }
                    break;
                default:
                    if (record == null)
                        /* no active record */
                        return;
                    // The table name is matched case-insensitively against this view's folder;
                    // notifications for other tables are ignored.
                    if (String.Compare(View.FolderName, TableName, true) == 0)
                    {
                        switch (Operation)
                        {
                            // only do the update on DELETE/SAVE/INSERT
                            // this will handle all updates caused
                            // by the reminder and the workflow
                            case NotifyOperator.NOTIFY_DELETE:
                            case NotifyOperator.NOTIFY_SAVE:
                            case NotifyOperator.NOTIFY_INSERT:
                            case NotifyOperator.NOTIFY_BUTTONSAVE:
                                // Only the update state is marked here; the requery itself happens
                                // on the next DoRefresh.
                                dataRefresh = UpdateStates.STATE_UPDATE;
                                break;
                            default:
                                break;
                        }
                    }
                    break;
            }
        }
    }
}
