using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Web.UI;

namespace Autodesk.Productstream.Compass.Webserver.UI
{
    public static class Utils
    {
        public static Color BorderColor
        {
            get { return Color.Gray; }
        }

        public static string HtmlBorderColor
        {
            get { return ColorTranslator.ToHtml(BorderColor); }
        }

        /// <summary>
        /// A date typed in the current culture's format (or as yyyy-mm-dd); null when empty.
        /// </summary>
        public static DateTime? convertToDateTime(string value)
        {
            if (value.Trim().Length == 0)
                return null;
            return DateTime.Parse(value, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Reads "True"/"False" or a number (not 0 is true); anything else gives the default.
        /// </summary>
        public static bool validateBoolValue(string value, bool defaultValue)
        {
            bool result;
            int number;
            if (Boolean.TryParse(value, out result))
                return result;
            if (Int32.TryParse(value, out number))
                return number != 0;
            return defaultValue;
        }

        /// <summary>
        /// The URL of an image of the web root's Images folder; a missing image gives the blank
        /// placeholder, no name gives an empty URL.
        /// </summary>
        public static string getImageUrl(string name, int size, Page page, WebUser user)
        {
            if (String.IsNullOrEmpty(name))
                return String.Empty;
            string url = "~/Images/" + name;
            if (!File.Exists(page.MapPath(url)))
                url = "~/Images/blank.gif";
            return page.ResolveUrl(url);
        }
    }
}
