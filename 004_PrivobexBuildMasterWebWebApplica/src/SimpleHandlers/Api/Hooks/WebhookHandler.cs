/*
 * Serves requests under /api/hooks/ by finding a webhook through the id in the rest of the path
 * and handing the request to that webhook's stored configuration.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Webhooks;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Hooks
{
    [CanonicalRegexUrl]
    internal sealed partial class WebhookHandler : StandardApiHandler, IPageFreeRegexHandler
    {
        [GeneratedRegex("^/api/hooks/.+")]
        public static partial Regex UrlRegex();

        static IHttpAsyncHandler IPageFreeRegexHandler.Create(Match match)
        {
            return new WebhookHandler();
        }

        protected async override Task ProcessRequestInternalAsync(AhHttpContext context)
        {
            // Everything after the prefix is unescaped, so "/api/hooks/my%20hook" looks up the id
            // "my hook".
            var id = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring("/api/hooks/".Length));
            var webhook = await DB.Webhooks_GetWebhookAsync(null, id);

            // The application check rejects only an application flag that equals false. A missing
            // webhook or an inactive webhook also gives 404.
            if (webhook == null || !webhook.Active_Indicator || webhook.Application_Active_Indicator == false)
                throw new HttpException(404, $"Webhook {id} not found.");

            var config = Persistence.DeserializeFromPersistedObjectXml<Webhook>(webhook.Webhook_Configuration, true);

            await config.ProcessRequestAsync(context, webhook);
        }
    }
}
