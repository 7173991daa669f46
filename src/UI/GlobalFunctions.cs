using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Web.UI.WebControls;
using Autodesk.Productstream.Compass.Webserver.ComInterop;

namespace Autodesk.Productstream.Compass.Webserver.UI
{
    public static class GlobalFunctions
    {
        private static Dictionary<string, string> texts;

        /// <summary>
        /// Replaces the #(NAME) tokens through the record's folder, else the folder, else the user.
        /// </summary>
        public static string substitute(string expression, IWebRecord record, IWebFolder folder, WebUser user)
        {
            if (record != null)
                return record.Folder.Substitute(expression);
            if (folder != null)
                return folder.Substitute(expression);
            return user.Substitute(expression);
        }

        public static void logError(WebUser user, string message, Exception ex)
        {
            Trace.TraceError(message + ": " + ex.Message);
        }

        public static void fillListControl(ListControl list, IWebFolder folder, string listDefinition)
        {
            fillEditableListControl(list.Items, folder, listDefinition);
        }

        /// <summary>
        /// Adds the items of a list definition such as "R=Released;W=In work", substituted through
        /// the folder first. An entry without "=" is both value and text.
        /// </summary>
        public static void fillEditableListControl(ListItemCollection items, IWebFolder folder, string listDefinition)
        {
            if (folder != null)
                listDefinition = folder.Substitute(listDefinition);
            foreach (string entry in listDefinition.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int split = entry.IndexOf('=');
                if (split < 0)
                    items.Add(new ListItem(entry, entry));
                else
                    items.Add(new ListItem(entry.Substring(split + 1), entry.Substring(0, split)));
            }
        }

        /// <summary>
        /// Gives the list's text for the value; false when the value is not in the list.
        /// </summary>
        public static bool getListValue(string value, IWebFolder folder, string listDefinition, ref string text)
        {
            ListItemCollection items = new ListItemCollection();
            fillEditableListControl(items, folder, listDefinition);
            ListItem item = items.FindByValue(value);
            if (item == null)
                return false;
            text = item.Text;
            return true;
        }

        /// <summary>
        /// The text of a text id from the text table App_Data/texts.txt; the id when it has none.
        /// </summary>
        public static string getText(string id, WebUser user, bool htmlEncode)
        {
            if (texts == null)
            {
                Dictionary<string, string> table = new Dictionary<string, string>();
                foreach (string line in File.ReadAllLines(Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "texts.txt")))
                {
                    int split = line.IndexOf('=');
                    if (split > 0)
                        table[line.Substring(0, split)] = line.Substring(split + 1);
                }
                texts = table;
            }
            string text;
            if (!texts.TryGetValue(id, out text))
                text = id;
            return htmlEncode ? HttpUtility.HtmlEncode(text) : text;
        }
    }
}
