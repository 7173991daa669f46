/*
 * Wraps one XML element of the configuration file and reads its attributes as typed values.
 */
using System;
using System.Xml;

namespace Autodesk.Productstream.Compass.Webserver.Configuration
{
    /// <summary>
    /// A part of the configuration file. Its type string is its XML tag.
    /// </summary>
    public class WebConfigurationComponent
    {
        private readonly XmlElement node;

        public WebConfigurationComponent(XmlElement node)
        {
            this.node = node;
        }

        public string TypeString
        {
            get { return node.Name; }
        }

        protected string GetAttribute(string name)
        {
            // A missing attribute gives null instead of an empty string.
            return node.HasAttribute(name) ? node.GetAttribute(name) : null;
        }

        protected int GetInt(string name)
        {
            string value = GetAttribute(name);
            // Missing or empty gives 0; text that is not an integer makes Int32.Parse throw.
            return String.IsNullOrEmpty(value) ? 0 : Int32.Parse(value);
        }

        protected bool GetBool(string name)
        {
            // Compared ignoring case; a missing attribute or any other text is false.
            return String.Compare(GetAttribute(name), "true", true) == 0;
        }
    }
}
