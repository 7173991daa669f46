using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Xml;
using Autodesk.Productstream.Compass.Webserver.ComInterop;
using Autodesk.Productstream.Compass.Webserver.Configuration;
using Autodesk.Productstream.Compass.Webserver.Configuration.WebViews;
using Autodesk.Productstream.Compass.Webserver.UI;

namespace Autodesk.Productstream.Compass.Webserver.Application
{
    /// <summary>
    /// The application object of a session: the data server it opened, its user, and the
    /// document that holds one element per view of the configuration file.
    /// </summary>
    public class WebApplication : XmlDocument
    {
        public const string SessionKey = "WebApplication";

        private readonly List<WebElement> elements = new List<WebElement>();
        private readonly XmlDocument configuration = new XmlDocument();
        private readonly IWebServer server;
        private readonly WebUser user;
        private readonly Tracer tracer = new Tracer();

        public WebApplication(IWebServer server, WebUser user, string configurationFile)
        {
            this.server = server;
            this.user = user;
            configuration.Load(configurationFile);
            WebElement root = new WebElement("WebClient", this);
            AppendChild(root);
            createElements(root, configuration.DocumentElement);
        }

        /// <summary>
        /// Opens the data server that the settings name and reads the configuration file; the
        /// settings' paths are relative to the web root.
        /// </summary>
        public static WebApplication Open(NameValueCollection settings, string rootPath)
        {
            IWebServer server = (IWebServer)Activator.CreateInstance(Type.GetType(settings["DataServer"], true));
            server.Open(Path.Combine(rootPath, settings["DataFile"]));
            WebUser user = new WebUser(server, Int32.Parse(settings["YOffset"]));
            return new WebApplication(server, user, Path.Combine(rootPath, settings["Configuration"]));
        }

        private void createElements(WebElement parent, XmlElement node)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                ContentElement element = null;
                if (child.Name == "Datasheet")
                    element = new DatasheetElement(parent, new DatasheetView((XmlElement)child));
                else if (child.Name == "EditWindow")
                    element = new EditWindowElement(parent, new View((XmlElement)child));
                if (element != null)
                    createElements(element, (XmlElement)child);
            }
        }

        public IWebServer Server
        {
            get { return server; }
        }

        public WebUser User
        {
            get { return user; }
        }

        public Tracer Tracer
        {
            get { return tracer; }
        }

        public ContentElement LastActiveView { get; set; }

        internal int Register(WebElement element)
        {
            elements.Add(element);
            return elements.Count - 1;
        }

        /// <summary>
        /// The element with that structure id, or null.
        /// </summary>
        public WebElement GetElement(int structureId)
        {
            return structureId >= 0 && structureId < elements.Count ? elements[structureId] : null;
        }

        /// <summary>
        /// The first part of the configuration file with that type string, or null.
        /// </summary>
        public WebConfigurationComponent GetConfiguration(string typeString)
        {
            XmlNodeList nodes = configuration.GetElementsByTagName(typeString);
            return nodes.Count == 0 ? null : new WebConfigurationComponent((XmlElement)nodes[0]);
        }

        /// <summary>
        /// Disposes the elements when the session ends.
        /// </summary>
        public void Close()
        {
            ((WebElement)DocumentElement).Dispose();
        }
    }
}
