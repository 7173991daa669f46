// Stand-in for the separate database server program, which cannot be had here.
// It does the work on real data that it reads from an XML file.
using System;
using System.Data;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Autodesk.Productstream.Compass.Webserver.ComInterop;

namespace DataServer
{
    /// <summary>
    /// The data server: a data set read from one XML file with inline schema.
    /// </summary>
    public class WebServer : IWebServer
    {
        internal const int ErrorNoValue = unchecked((int)0x80042C43);
        internal const int ErrorInvalidArgument = unchecked((int)0x80070057);

        private static readonly Regex Token = new Regex(@"#\(([^#()]*)\)");

        private DataSet data;

        public void Open(string dataSource)
        {
            DataSet dataSet = new DataSet();
            dataSet.ReadXml(dataSource, XmlReadMode.ReadSchema);
            data = dataSet;
        }

        public IWebFolder GetFolder(string name)
        {
            if (data == null)
            {
                throw new COMException("The data server is not open.", ErrorInvalidArgument);
            }
            DataTable table = name == null ? null : data.Tables[name];
            if (table == null)
            {
                throw new COMException("Unknown folder: " + name, ErrorInvalidArgument);
            }
            return new WebFolder(data, table, null);
        }

        public string Substitute(string expression)
        {
            return Substitute(data, null, expression);
        }

        /// <summary>
        /// Replaces the #(NAME) tokens, innermost first, with a field of the row
        /// or else with a value of the VARIABLES table.
        /// </summary>
        internal static string Substitute(DataSet data, DataRow row, string expression)
        {
            if (expression == null)
            {
                return expression;
            }
            string result = expression;
            while (Token.IsMatch(result))
            {
                result = Token.Replace(result, delegate(Match match)
                {
                    return Resolve(data, row, match.Groups[1].Value);
                });
            }
            return result;
        }

        private static string Resolve(DataSet data, DataRow row, string name)
        {
            if (row != null && row.Table.Columns.Contains(name))
            {
                object value = row[name];
                if (value == DBNull.Value)
                {
                    return String.Empty;
                }
                if (value is DateTime)
                {
                    return ((DateTime)value).ToString("d", CultureInfo.CurrentCulture);
                }
                return Convert.ToString(value, CultureInfo.CurrentCulture);
            }
            if (data != null)
            {
                DataTable variables = data.Tables["VARIABLES"];
                if (variables != null)
                {
                    foreach (DataRow variable in variables.Rows)
                    {
                        if (String.Equals(Convert.ToString(variable["NAME"]), name, StringComparison.Ordinal))
                        {
                            return Convert.ToString(variable["VALUE"]);
                        }
                    }
                }
            }
            return String.Empty;
        }
    }
}
