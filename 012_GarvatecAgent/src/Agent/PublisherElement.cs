/*
 * Exposes the four string attributes of the garvatec/publisher configuration section as
 * properties, each reading and writing the ConfigurationSection indexer under the same key that
 * its attribute declares.
 */
using System.Configuration;

namespace Garvatec.Agent
{
    /// <summary>
    /// The garvatec/publisher section: the names sessions are published under.
    /// </summary>
    public sealed class PublisherElement : ConfigurationSection
    {
        /// <summary>
        /// No attribute here sets DefaultValue or IsRequired, so the section loads even when any of
        /// them is absent. The key string must match between the attribute, the getter and the
        /// setter.
        /// </summary>
        [ConfigurationProperty("productName")]
        public string ProductName
        {
            get { return (string)this["productName"]; }
            set { this["productName"] = value; }
        }

        [ConfigurationProperty("applicationName")]
        public string ApplicationName
        {
            get { return (string)this["applicationName"]; }
            set { this["applicationName"] = value; }
        }

        [ConfigurationProperty("applicationDescription")]
        public string ApplicationDescription
        {
            get { return (string)this["applicationDescription"]; }
            set { this["applicationDescription"] = value; }
        }

        [ConfigurationProperty("applicationVersion")]
        public string ApplicationVersion
        {
            get { return (string)this["applicationVersion"]; }
            set { this["applicationVersion"] = value; }
        }
    }
}
