using System.Security;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;
using Privobex.Serialization;

namespace Privobex.Extensibility.Git
{
    /// <summary>
    /// Credentials for a git hosting service (its API URL, a user name and a password or token).
    /// </summary>
    public abstract class GitServiceCredentials : ServiceCredentials
    {
        [Persistent]
        public string UserName { get; set; }
        [Persistent(Encrypted = true)]
        public SecureString Password { get; set; }
        /// <summary>
        /// The server's TLS certificate is not checked (for self-signed certificates).
        /// </summary>
        [Persistent]
        public bool IgnoreCertificateCheck { get; set; }

        public override RichDescription GetDescription() => new(new Hilite(this.UserName), string.IsNullOrEmpty(this.ServiceUrl) ? null : " at " + this.ServiceUrl);
    }
}
