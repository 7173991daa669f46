using System;
using System.Web;
using System.Web.Configuration;
using Autodesk.Productstream.Compass.Webserver.Application;

namespace Autodesk.Productstream.Compass.Webserver.UI
{
    /// <summary>
    /// The start: each session opens the data server and builds its elements from the configuration.
    /// </summary>
    public class Global : HttpApplication
    {
        protected void Session_Start(object sender, EventArgs e)
        {
            Session[WebApplication.SessionKey] = WebApplication.Open(WebConfigurationManager.AppSettings, Server.MapPath("~/"));
        }

        protected void Session_End(object sender, EventArgs e)
        {
            WebApplication application = Session[WebApplication.SessionKey] as WebApplication;
            if (application != null)
                application.Close();
        }
    }
}
