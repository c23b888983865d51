using System.Xml;
using Garvatec.Monitor;

namespace Garvatec.Messaging
{
    /// <summary>
    /// The session server that sessions are sent to: the hosted service for a customer, or a
    /// server of one's own; and whether sessions go there by themselves.
    /// </summary>
    public class ServerConfiguration
    {
        internal const string ElementName = "server";

        public ServerConfiguration()
        {
        }

        internal ServerConfiguration(XmlNode garvatecNode)
        {
            ConfigurationXml xml = ConfigurationXml.Read(garvatecNode, ElementName);
            UseGarvatecService = xml.GetBool("useGarvatecService", false);
            CustomerName = xml.GetString("customerName");
            Server = xml.GetString("server");
            Port = xml.GetInt("port");
            UseSsl = xml.GetBool("useSsl", false);
            ApplicationBaseDirectory = xml.GetString("applicationBaseDirectory");
            AutoSendSessions = xml.GetBool("autoSendSessions", false);
            PurgeSentSessions = xml.GetBool("purgeSentSessions", false);
            SendAllApplications = xml.GetBool("sendAllApplications", false);
        }

        public bool UseGarvatecService { get; set; }
        public string CustomerName { get; set; }
        public string Server { get; set; }

        /// <summary>0: the default port of the protocol.</summary>
        public int Port { get; set; }
        public bool UseSsl { get; set; }
        public string ApplicationBaseDirectory { get; set; }
        public bool AutoSendSessions { get; set; }
        public bool PurgeSentSessions { get; set; }
        public bool SendAllApplications { get; set; }

        /// <summary>
        /// Takes the connection settings (not the sending choices) of another configuration.
        /// </summary>
        public void Load(ServerConfiguration source)
        {
            UseGarvatecService = source.UseGarvatecService;
            CustomerName = source.CustomerName;
            Server = source.Server;
            Port = source.Port;
            UseSsl = source.UseSsl;
            ApplicationBaseDirectory = source.ApplicationBaseDirectory;
        }

        internal void Save(XmlNode garvatecNode)
        {
            ConfigurationXml xml = ConfigurationXml.Write(garvatecNode, ElementName);
            xml.Set("useGarvatecService", UseGarvatecService);
            xml.Set("customerName", CustomerName);
            xml.Set("server", Server);
            if (Port != 0)
                xml.Set("port", Port);
            xml.Set("useSsl", UseSsl);
            xml.Set("applicationBaseDirectory", ApplicationBaseDirectory);
            xml.Set("autoSendSessions", AutoSendSessions);
            xml.Set("purgeSentSessions", PurgeSentSessions);
            xml.Set("sendAllApplications", SendAllApplications);
        }
    }
}
