using Privobex.BuildMaster.Data.Tables;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Webhooks
{
    /// <summary>
    /// A kind of webhook that BuildMaster answers at /api/hooks; its configuration is stored with the webhook, and
    /// the sender proves itself with the secret token.
    /// </summary>
    public abstract class Webhook
    {
        [Persistent]
        public string SecretToken { get; set; }

        /// <summary>
        /// Handles one call of the hook stored as <paramref name="webhook"/>.
        /// </summary>
        public abstract Task ProcessRequestAsync(AhHttpContext context, Webhooks_Extended webhook);
    }
}
