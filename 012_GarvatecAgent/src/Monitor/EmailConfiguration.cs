/*
 * Reads the email element's attributes through ConfigurationXml, with defaults for any that are
 * missing. Save replaces the element with a fresh one that holds the current values.
 */
using System.Xml;

namespace Garvatec.Monitor
{
    /// <summary>
    /// The mail server the packager sends through; an empty server means the machine's own mail settings.
    /// </summary>
    public class EmailConfiguration
    {
        internal const string ElementName = "email";

        internal EmailConfiguration(XmlNode garvatecNode)
        {
            ConfigurationXml xml = ConfigurationXml.Read(garvatecNode, ElementName);
            Server = xml.GetString("server");
            Port = xml.GetInt("port");
            // A missing or empty useSsl attribute reads as false; any other text goes to
            // bool.Parse.
            UseSsl = xml.GetBool("useSsl", false);
            User = xml.GetString("user");
            Password = xml.GetString("password");
        }

        public string Server { get; set; }

        /// <summary>0: the mail server's default port.</summary>
        public int Port { get; set; }
        public bool UseSsl { get; set; }
        public string User { get; set; }
        public string Password { get; set; }

        internal void Save(XmlNode garvatecNode)
        {
            ConfigurationXml xml = ConfigurationXml.Write(garvatecNode, ElementName);
            xml.Set("server", Server);
            // Port 0 is left out of the file, and GetInt turns a missing port back into 0, so it
            // round-trips.
            if (Port != 0)
                xml.Set("port", Port);
            xml.Set("useSsl", UseSsl);
            xml.Set("user", User);
            xml.Set("password", Password);
        }
    }
}
