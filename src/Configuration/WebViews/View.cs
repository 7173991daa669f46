using System.Xml;

namespace Autodesk.Productstream.Compass.Webserver.Configuration.WebViews
{
    /// <summary>
    /// The configuration of a view: its name, the folder it shows and the where statement.
    /// </summary>
    public class View : WebConfigurationComponent
    {
        public View(XmlElement node)
            : base(node)
        {
        }

        public string Name
        {
            get { return GetAttribute("Name"); }
        }

        public string FolderName
        {
            get { return GetAttribute("Folder"); }
        }

        public string DBWhere
        {
            get { return GetAttribute("Where"); }
        }
    }
}
