using System.ComponentModel;
using Privobex.Documentation;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    /// <summary>
    /// A Privobex agent that connects out to BuildMaster's agent listener and is known by its secret
    /// unique id.
    /// </summary>
    [DisplayName("Privobex Agent (outbound)")]
    public sealed class PullTcpAgent : PrivobexAgentBase
    {
        [Persistent(Encrypted = true)]
        public byte[] UniqueId { get; set; }
        /// <summary>The addresses the agent may connect from; null for any.</summary>
        [Persistent]
        public string[] AllowedIPAddresses { get; set; }

        public override RichDescription GetDescription() => new("Privobex Agent connecting to the agent listener");
    }
}
