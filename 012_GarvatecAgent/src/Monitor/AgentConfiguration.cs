using System.Xml;
using Garvatec.Messaging;

namespace Garvatec.Monitor
{
    /// <summary>
    /// The agent's settings in an application's configuration file: the elements of its garvatec
    /// node (publisher, packager, server, email), as the agent reads them.
    /// </summary>
    public class AgentConfiguration
    {
        public AgentConfiguration(XmlNode garvatecNode)
        {
            Publisher = new PublisherConfiguration(garvatecNode);
            Packager = new PackagerConfiguration(garvatecNode);
            Server = new ServerConfiguration(garvatecNode);
            Email = new EmailConfiguration(garvatecNode);
        }

        public PublisherConfiguration Publisher { get; private set; }
        public PackagerConfiguration Packager { get; private set; }
        public ServerConfiguration Server { get; private set; }
        public EmailConfiguration Email { get; private set; }

        /// <summary>
        /// Writes the settings as the elements of the garvatec node, replacing those there.
        /// </summary>
        public void Save(XmlNode garvatecNode)
        {
            Publisher.Save(garvatecNode);
            Packager.Save(garvatecNode);
            Server.Save(garvatecNode);
            Email.Save(garvatecNode);
        }
    }
}
