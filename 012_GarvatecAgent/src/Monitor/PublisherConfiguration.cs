/*
 * Loads a session's publisher names and application version from the publisher element under the
 * given configuration node, and Save writes them back under the same four keys. A value read by
 * the constructor therefore comes back under the same key when Save runs.
 */
using System;
using System.Xml;

namespace Garvatec.Monitor
{
    /// <summary>
    /// The product and application names a session is published under; empty means the agent
    /// takes them from the application itself.
    /// </summary>
    public class PublisherConfiguration
    {
        internal const string ElementName = "publisher";

        /// <summary>
        /// Reads only the publisher element; the node passed in is the parent that holds it.
        /// </summary>
        internal PublisherConfiguration(XmlNode garvatecNode)
        {
            ConfigurationXml xml = ConfigurationXml.Read(garvatecNode, ElementName);
            ProductName = xml.GetString("productName");
            ApplicationName = xml.GetString("applicationName");
            ApplicationDescription = xml.GetString("applicationDescription");
            // The version goes through its own getter so that it is held as a Version rather than
            // as text.
            ApplicationVersion = xml.GetVersion("applicationVersion");
        }

        public string ProductName { get; set; }
        public string ApplicationName { get; set; }
        public string ApplicationDescription { get; set; }
        public Version ApplicationVersion { get; set; }

        internal void Save(XmlNode garvatecNode)
        {
            // Uses the same element name and keys as the constructor, so saved values are read
            // back unchanged.
            ConfigurationXml xml = ConfigurationXml.Write(garvatecNode, ElementName);
            xml.Set("productName", ProductName);
            xml.Set("applicationName", ApplicationName);
            xml.Set("applicationDescription", ApplicationDescription);
            xml.Set("applicationVersion", ApplicationVersion);
        }
    }
}
