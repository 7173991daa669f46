using Autodesk.Productstream.Compass.Webserver.ComInterop;

namespace Autodesk.Productstream.Compass.Webserver.UI
{
    /// <summary>
    /// The user of a session.
    /// </summary>
    public class WebUser
    {
        private readonly IWebServer server;
        private readonly int yOffset;

        public WebUser(IWebServer server, int yOffset)
        {
            this.server = server;
            this.yOffset = yOffset;
        }

        /// <summary>
        /// The height of a line of the datasheets, in points.
        /// </summary>
        public int YOffset
        {
            get { return yOffset; }
        }

        public string Substitute(string expression)
        {
            return server.Substitute(expression);
        }
    }
}
