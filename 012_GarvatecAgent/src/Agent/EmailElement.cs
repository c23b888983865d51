/*
 * Exposes the attributes of the section that names the outgoing mail server as typed properties.
 * Each property reads and writes the base ConfigurationSection indexer by its attribute name.
 */
using System.Configuration;

namespace Garvatec.Agent
{
    /// <summary>
    /// The garvatec/email section: the mail server the packager sends through.
    /// </summary>
    public sealed class EmailElement : ConfigurationSection
    {
        /// <summary>
        /// The indexer key in each getter and setter must be the same string as the attribute name
        /// in ConfigurationProperty.
        /// </summary>
        [ConfigurationProperty("server")]
        public string Server
        {
            get { return (string)this["server"]; }
            set { this["server"] = value; }
        }

        /// <summary>
        /// When the attribute is omitted, the port reads as 0.
        /// </summary>
        [ConfigurationProperty("port", DefaultValue = 0)]
        public int Port
        {
            get { return (int)this["port"]; }
            set { this["port"] = value; }
        }

        /// <summary>
        /// When the attribute is omitted, UseSsl reads as false.
        /// </summary>
        [ConfigurationProperty("useSsl", DefaultValue = false)]
        public bool UseSsl
        {
            get { return (bool)this["useSsl"]; }
            set { this["useSsl"] = value; }
        }

        [ConfigurationProperty("user")]
        public string User
        {
            get { return (string)this["user"]; }
            set { this["user"] = value; }
        }

        [ConfigurationProperty("password")]
        public string Password
        {
            get { return (string)this["password"]; }
            set { this["password"] = value; }
        }
    }
}
