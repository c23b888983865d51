/*
 * Credentials of one token, held as a SecureString and marked for encrypted persistence; the
 * description is the fixed word "Token", so the value never shows.
 */
using System.ComponentModel;
using System.Security;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;
using Privobex.Serialization;

namespace Privobex.Extensions.Credentials
{
    [DisplayName("Token")]
    public sealed class TokenCredentials : SecureCredentials
    {
        [Persistent(Encrypted = true)]
        public SecureString Token { get; set; }

        public override RichDescription GetDescription() => new("Token");
    }
}
