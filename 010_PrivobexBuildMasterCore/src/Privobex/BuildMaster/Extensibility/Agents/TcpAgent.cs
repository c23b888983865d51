using System.ComponentModel;
using Privobex.Agents;
using Privobex.Documentation;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// A Privobex agent that BuildMaster connects to over TCP (the agent listens), in plain text, with an
    /// AES key, or over SSL.
    /// </summary>
    [DisplayName("Privobex Agent")]
    public sealed class TcpAgent : PrivobexAgentBase
    {
        [Persistent]
        public string HostName { get; set; }
        [Persistent]
        public int Port { get; set; } = 46336;
        /// <summary>The AES key shared with the agent; null when none is used.</summary>
        [Persistent(Encrypted = true)]
        public byte[] EncryptionKey { get; set; }
        [Persistent]
        public bool SslRequired { get; set; }
        /// <summary>The instance id sent to the agent; null for the one configured for all agents.</summary>
        [Persistent]
        public string InstanceId { get; set; }

        public AgentEndpoint GetEndpoint() => new(this.HostName, this.Port, this.EncryptionKey);

        public override RichDescription GetDescription() => new("Privobex Agent on ", new Hilite(this.HostName + ":" + this.Port));
    }
}
