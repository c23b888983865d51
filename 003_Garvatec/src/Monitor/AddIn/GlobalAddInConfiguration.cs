using System.Xml;
using System.Xml.Serialization;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// The persisted state for an add-in whose persistence is global, not per session.
    /// </summary>
    /// <remarks>Attributes would not be persisted for add-ins specific to a session.</remarks>
    [XmlType("addInConfiguration")]
    [System.Diagnostics.DebuggerDisplay("{Name}")]
    internal class GlobalAddInConfiguration
    {
        /// <summary>
        /// The related add-in's type
        /// </summary>
        [XmlAttribute("type")]
        public string TypeName { get; set; }

        /// <summary>
        /// Whether the add-in is enabled (true) or disabled (false)
        /// </summary>
        [XmlAttribute("enabled")]
        public bool Enabled { get; set; }
    }
}
