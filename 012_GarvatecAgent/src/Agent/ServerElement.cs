/*
 * Exposes the attributes of the garvatec/server configuration section as typed properties, each
 * read and written through the ConfigurationSection indexer under its attribute key. The five
 * boolean attributes default to false and the port defaults to 0, so a section that omits them
 * still yields values; the three string attributes declare no default.
 */
using System.Configuration;

namespace Garvatec.Agent
{
    /// <summary>
    /// The garvatec/server section: the session server sessions are sent to.
    /// </summary>
    public sealed class ServerElement : ConfigurationSection
    {
        [ConfigurationProperty("useGarvatecService", DefaultValue = false)]
        public bool UseGarvatecService
        {
            get { return (bool)this["useGarvatecService"]; }
            set { this["useGarvatecService"] = value; }
        }

        [ConfigurationProperty("customerName")]
        public string CustomerName
        {
            get { return (string)this["customerName"]; }
            set { this["customerName"] = value; }
        }

        [ConfigurationProperty("server")]
        public string Server
        {
            get { return (string)this["server"]; }
            set { this["server"] = value; }
        }

        /// <summary>
        /// Port is stored as given, with no range check in this section: 0 may mean the attribute
        /// was absent or was set to 0, and negative numbers also pass.
        /// </summary>
        [ConfigurationProperty("port", DefaultValue = 0)]
        public int Port
        {
            get { return (int)this["port"]; }
            set { this["port"] = value; }
        }

        [ConfigurationProperty("useSsl", DefaultValue = false)]
        public bool UseSsl
        {
            get { return (bool)this["useSsl"]; }
            set { this["useSsl"] = value; }
        }

        [ConfigurationProperty("applicationBaseDirectory")]
        public string ApplicationBaseDirectory
        {
            get { return (string)this["applicationBaseDirectory"]; }
            set { this["applicationBaseDirectory"] = value; }
        }

        [ConfigurationProperty("autoSendSessions", DefaultValue = false)]
        public bool AutoSendSessions
        {
            get { return (bool)this["autoSendSessions"]; }
            set { this["autoSendSessions"] = value; }
        }

        /// <summary>
        /// The boolean flags are separate settings; nothing in this section ties purgeSentSessions
        /// to autoSendSessions or to any other flag.
        /// </summary>
        [ConfigurationProperty("purgeSentSessions", DefaultValue = false)]
        public bool PurgeSentSessions
        {
            get { return (bool)this["purgeSentSessions"]; }
            set { this["purgeSentSessions"] = value; }
        }

        [ConfigurationProperty("sendAllApplications", DefaultValue = false)]
        public bool SendAllApplications
        {
            get { return (bool)this["sendAllApplications"]; }
            set { this["sendAllApplications"] = value; }
        }
    }
}
