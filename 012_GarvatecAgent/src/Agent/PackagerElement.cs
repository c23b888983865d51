/*
 * Reads the configuration section that decides which ways of sending a session are allowed and
 * where emailed sessions go. Each property reads and writes the base indexer by its attribute
 * name.
 */
using System.Configuration;

namespace Garvatec.Agent
{
    /// <summary>
    /// The garvatec/packager section: how sessions may be sent.
    /// </summary>
    public sealed class PackagerElement : ConfigurationSection
    {
        /// <summary>
        /// All three allow switches default to true, so leaving an attribute out permits that way
        /// of sending.
        /// </summary>
        [ConfigurationProperty("allowFile", DefaultValue = true)]
        public bool AllowFile
        {
            get { return (bool)this["allowFile"]; }
            set { this["allowFile"] = value; }
        }

        [ConfigurationProperty("allowEmail", DefaultValue = true)]
        public bool AllowEmail
        {
            get { return (bool)this["allowEmail"]; }
            set { this["allowEmail"] = value; }
        }

        [ConfigurationProperty("allowServer", DefaultValue = true)]
        public bool AllowServer
        {
            get { return (bool)this["allowServer"]; }
            set { this["allowServer"] = value; }
        }

        /// <summary>
        /// No DefaultValue is declared for the destination address, unlike the switches above.
        /// </summary>
        [ConfigurationProperty("destinationEmailAddress")]
        public string DestinationEmailAddress
        {
            get { return (string)this["destinationEmailAddress"]; }
            set { this["destinationEmailAddress"] = value; }
        }
    }
}
