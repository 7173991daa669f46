// Stand-in for the separate database server program, which cannot be had here.
// It does the work on real data that it reads from an XML file.
using System;
using System.Data;
using System.Runtime.InteropServices;
using Autodesk.Productstream.Compass.Webserver.ComInterop;

namespace DataServer
{
    /// <summary>
    /// The rows that a where statement found in a table.
    /// </summary>
    internal class WebSelection : IWebSelection
    {
        private readonly DataSet data;
        private readonly DataRow[] rows;

        public WebSelection(DataSet data, DataRow[] rows)
        {
            this.data = data;
            this.rows = rows;
        }

        public int Count
        {
            get { return rows.Length; }
        }

        public IWebRecord GetRecordAt(int index)
        {
            if (index < 0 || index >= rows.Length)
            {
                throw new ArgumentOutOfRangeException("index", index, "No record at this index.");
            }
            DataRow row = rows[index];
            return new WebRecord(new WebFolder(data, row.Table, row));
        }
    }

    /// <summary>
    /// One row, with its table positioned on it.
    /// </summary>
    internal class WebRecord : IWebRecord
    {
        private readonly WebFolder folder;

        public WebRecord(WebFolder folder)
        {
            this.folder = folder;
        }

        public IWebFolder Folder
        {
            get { return folder; }
        }

        public object GetValue(string field)
        {
            DataColumn column = folder.GetColumn(field);
            object value = folder.Row[column];
            if (value == DBNull.Value)
            {
                throw new COMException("The field has no value: " + field, WebServer.ErrorNoValue);
            }
            return value;
        }
    }
}
