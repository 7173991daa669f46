using System;

namespace Autodesk.Productstream.Compass.Webserver.ComInterop
{
    /// <summary>
    /// A view of the web client, as the data server sees it.
    /// </summary>
    public interface IWebViewBase
    {
        IWebViewBase Parent { get; }

        void NotifyChildChanged(IWebViewBase child);
    }

    /// <summary>
    /// The records that a where statement found in a folder.
    /// </summary>
    public interface IWebSelection
    {
        int Count { get; }

        /// <summary>Throws when the index is out of range.</summary>
        IWebRecord GetRecordAt(int index);
    }

    public interface IWebRecord
    {
        /// <summary>The folder, positioned on this record.</summary>
        IWebFolder Folder { get; }

        /// <summary>A field with no value throws a COMException with ErrorCode 0x80042C43.</summary>
        object GetValue(string field);
    }

    /// <summary>
    /// A table of the data server.
    /// </summary>
    public interface IWebFolder
    {
        /// <summary>A new, empty selection.</summary>
        IWebSelection CreateSelection();

        /// <summary>The records that match the where statement; an empty statement matches all.</summary>
        IWebSelection Select(string where);

        int GetFieldNo(string field);

        int GetFieldLen(int fieldNo);

        int GetFieldDec(int fieldNo);

        bool IsFieldUpdateable(IWebViewBase view, string field);

        /// <summary>Writes the field of the record that the folder is positioned on.</summary>
        void UpdateField(IWebViewBase view, string field, object value);

        /// <summary>Replaces the #(NAME) tokens of the expression.</summary>
        string Substitute(string expression);

        void CallFunction(IWebViewBase view, string function, string arguments, string options);
    }

    /// <summary>
    /// The data server that a session opens.
    /// </summary>
    public interface IWebServer
    {
        void Open(string dataSource);

        IWebFolder GetFolder(string name);

        /// <summary>Replaces the #(NAME) tokens of the expression without a record.</summary>
        string Substitute(string expression);
    }

    public enum NotifyOperator
    {
        NOTIFY_FORMSAVED,
        NOTIFY_OBLIGATORY,
        NOTIFY_DELETE,
        NOTIFY_SAVE,
        NOTIFY_INSERT,
        NOTIFY_BUTTONSAVE
    }
}
