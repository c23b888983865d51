using System.ComponentModel;
using Privobex.Documentation;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Ssh
{
    /// <summary>A server reached over SSH with stored credentials; the agent runs from a temp path there.</summary>
    [DisplayName("SSH")]
    public sealed class SshAgent : ConnectingAgent
    {
        [Persistent]
        public string AgentHostName { get; set; }
        [Persistent]
        public int Port { get; set; } = 22;
        [Persistent]
        public string AgentTempPath { get; set; }
        /// <summary>The name of the secure credentials (user name and password, or private key) to log in with.</summary>
        [Persistent]
        public string CredentialName { get; set; }
        [Persistent]
        public string CredentialTypeName { get; set; }

        public override RichDescription GetDescription() => new("SSH to ", new Hilite(this.AgentHostName + ":" + this.Port));
    }
}
