/*
 * Credentials of a user name and a password; the password is a SecureString marked for encrypted
 * persistence.
 */
using System.ComponentModel;
using System.Security;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;
using Privobex.Serialization;

namespace Privobex.Extensions.Credentials
{
    [DisplayName("Username & Password")]
    public sealed class UsernamePasswordCredentials : SecureCredentials
    {
        [Persistent]
        public string UserName { get; set; }
        [Persistent(Encrypted = true)]
        public SecureString Password { get; set; }

        /// <summary>
        /// Only the user name is described, so the password stays out of any display.
        /// </summary>
        public override RichDescription GetDescription() => new("Username: ", new Hilite(this.UserName));
    }
}
