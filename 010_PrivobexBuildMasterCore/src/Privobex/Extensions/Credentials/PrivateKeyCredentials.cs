/*
 * Credentials for logging in with a private key: a user name, plus the key and its passphrase held
 * as SecureString and marked for encrypted persistence.
 */
using System.ComponentModel;
using System.Security;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;
using Privobex.Serialization;

namespace Privobex.Extensions.Credentials
{
    [DisplayName("Private Key")]
    public sealed class PrivateKeyCredentials : SecureCredentials
    {
        [Persistent]
        public string UserName { get; set; }
        [Persistent(Encrypted = true)]
        public SecureString PrivateKey { get; set; }
        [Persistent(Encrypted = true)]
        public SecureString Passphrase { get; set; }

        /// <summary>
        /// Only the user name is shown, never the key or passphrase.
        /// </summary>
        public override RichDescription GetDescription() => new("Username: ", new Hilite(this.UserName), " (private key)");
    }
}
