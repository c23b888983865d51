using System.Xml;

namespace Garvatec.Monitor
{
    /// <summary>
    /// How the packager may send sessions: to a file, by e-mail, to a server.
    /// </summary>
    public class PackagerConfiguration
    {
        internal const string ElementName = "packager";

        internal PackagerConfiguration(XmlNode garvatecNode)
        {
            ConfigurationXml xml = ConfigurationXml.Read(garvatecNode, ElementName);
            AllowFile = xml.GetBool("allowFile", true);
            AllowEmail = xml.GetBool("allowEmail", true);
            AllowServer = xml.GetBool("allowServer", true);
            DestinationEmailAddress = xml.GetString("destinationEmailAddress");
        }

        public bool AllowFile { get; set; }
        public bool AllowEmail { get; set; }
        public bool AllowServer { get; set; }
        public string DestinationEmailAddress { get; set; }

        internal void Save(XmlNode garvatecNode)
        {
            ConfigurationXml xml = ConfigurationXml.Write(garvatecNode, ElementName);
            xml.Set("allowFile", AllowFile);
            xml.Set("allowEmail", AllowEmail);
            xml.Set("allowServer", AllowServer);
            xml.Set("destinationEmailAddress", DestinationEmailAddress);
        }
    }
}
