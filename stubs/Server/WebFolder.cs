// Stand-in for the separate database server program, which cannot be had here.
// It does the work on real data that it reads from an XML file.
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Autodesk.Productstream.Compass.Webserver.ComInterop;

namespace DataServer
{
    /// <summary>
    /// A table of the data set, positioned on one of its rows or on none.
    /// </summary>
    internal class WebFolder : IWebFolder
    {
        private readonly DataSet data;
        private readonly DataTable table;
        private readonly DataRow row;

        public WebFolder(DataSet data, DataTable table, DataRow row)
        {
            this.data = data;
            this.table = table;
            this.row = row;
        }

        internal DataRow Row
        {
            get { return row; }
        }

        public IWebSelection CreateSelection()
        {
            return new WebSelection(data, new DataRow[0]);
        }

        public IWebSelection Select(string where)
        {
            string sort = String.Empty;
            if (table.PrimaryKey.Length > 0)
            {
                sort = "[" + table.PrimaryKey[0].ColumnName + "]";
            }
            DataRow[] rows = table.Select(where ?? String.Empty, sort);
            return new WebSelection(data, rows);
        }

        public int GetFieldNo(string field)
        {
            return GetColumn(field).Ordinal;
        }

        public int GetFieldLen(int fieldNo)
        {
            DataColumn column = GetColumn(fieldNo);
            if (column.MaxLength > 0)
            {
                return column.MaxLength;
            }
            if (column.ExtendedProperties.Contains("Length"))
            {
                return Convert.ToInt32(column.ExtendedProperties["Length"], CultureInfo.InvariantCulture);
            }
            return -1;
        }

        public int GetFieldDec(int fieldNo)
        {
            DataColumn column = GetColumn(fieldNo);
            if (column.ExtendedProperties.Contains("Decimals"))
            {
                return Convert.ToInt32(column.ExtendedProperties["Decimals"], CultureInfo.InvariantCulture);
            }
            return 0;
        }

        public bool IsFieldUpdateable(IWebViewBase view, string field)
        {
            DataColumn column = field == null ? null : table.Columns[field];
            if (column == null || column.ReadOnly)
            {
                return false;
            }
            return Array.IndexOf(table.PrimaryKey, column) < 0;
        }

        public void UpdateField(IWebViewBase view, string field, object value)
        {
            if (row == null)
            {
                throw new COMException("The folder is not positioned on a record.", WebServer.ErrorInvalidArgument);
            }
            if (!IsFieldUpdateable(view, field))
            {
                throw new COMException("The field cannot be updated: " + field, WebServer.ErrorInvalidArgument);
            }
            Trace.WriteLine("UpdateField " + field + "=" + value, "DataServer");
            DataColumn column = table.Columns[field];
            if (value == null || (value is string && ((string)value).Length == 0))
            {
                row[column] = DBNull.Value;
            }
            else
            {
                row[column] = Convert.ChangeType(value, column.DataType, CultureInfo.CurrentCulture);
            }
        }

        public string Substitute(string expression)
        {
            return WebServer.Substitute(data, row, expression);
        }

        public void CallFunction(IWebViewBase view, string function, string arguments, string options)
        {
            Trace.WriteLine("CallFunction " + function + "(" + arguments + ") " + options, "DataServer");
        }

        internal DataColumn GetColumn(string field)
        {
            DataColumn column = field == null ? null : table.Columns[field];
            if (column == null)
            {
                throw new COMException("Unknown field: " + field, WebServer.ErrorInvalidArgument);
            }
            return column;
        }

        private DataColumn GetColumn(int fieldNo)
        {
            if (fieldNo < 0 || fieldNo >= table.Columns.Count)
            {
                throw new COMException("Unknown field number: " + fieldNo, WebServer.ErrorInvalidArgument);
            }
            return table.Columns[fieldNo];
        }
    }
}
