using System.ComponentModel;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.Credentials;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.PowerShell
{
    /// <summary>A Windows server reached through PowerShell remoting (WSMan).</summary>
    [DisplayName("PowerShell")]
    public sealed class PowerShellAgent : ConnectingAgent
    {
        /// <summary>The host to connect to when no <see cref="WSManUrl"/> is given.</summary>
        [Persistent]
        public string ServerName { get; set; }
        [Persistent]
        public string WSManUrl { get; set; }
        [Persistent]
        public string TempPath { get; set; }
        /// <summary>The name of the user name and password credentials; null for integrated authentication.</summary>
        [Persistent]
        public string CredentialName { get; set; }
        [Persistent]
        public int TimeoutMinutes { get; set; } = 30;

        /// <summary>The global user name and password credentials of <see cref="CredentialName"/>; null when none are named or found.</summary>
        public UsernamePasswordCredentials GetCredentials() => SecureCredentials.TryCreate(this.CredentialName, CredentialResolutionContext.None) as UsernamePasswordCredentials;

        public override RichDescription GetDescription() => new("PowerShell to ", new Hilite(this.WSManUrl ?? this.ServerName));
    }
}
