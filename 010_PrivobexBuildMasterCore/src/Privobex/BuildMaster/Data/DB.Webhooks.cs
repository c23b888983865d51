/*
 * Lists, looks up, creates or updates, and deletes webhooks, each bound to an application and a
 * plan. Lookups take the first row the routine returns, or null. Static members use
 * Context.Default, and Context members send their arguments in order as $1, $2… to the routine
 * with the same name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    /// <summary>
    /// includeInactive is a nullable YNIndicator sent as $1. Null is not the same as Yes, so a null
    /// leaves inactive webhooks out.
    /// </summary>
    public static List<Webhooks_Extended> Webhooks_GetWebhooks(YNIndicator? includeInactive) => Context.Default.Webhooks_GetWebhooks(includeInactive);
    /// <summary>
    /// Sends webhookId as $1 and webhookName as $2. The name is used only when the id is null, and
    /// FirstOrDefault gives null when nothing matches.
    /// </summary>
    public static Webhooks_Extended Webhooks_GetWebhook(int? webhookId, string webhookName = null) => Context.Default.Webhooks_GetWebhook(webhookId, webhookName);
    public static Task<Webhooks_Extended> Webhooks_GetWebhookAsync(int? webhookId, string webhookName = null) => Context.Default.Webhooks_GetWebhookAsync(webhookId, webhookName);
    /// <summary>
    /// The id goes last, as $7, after the name, application, configuration, active flag, plan and
    /// createVariables. A null id creates a webhook. A name already in use makes the routine fail,
    /// and that failure surfaces when the returned task is awaited.
    /// </summary>
    public static Task Webhooks_CreateOrUpdateWebhookAsync(string webhookName, int? applicationId, string configuration, YNIndicator? active, string planName, YNIndicator? createVariables, int? webhookId)
        => Context.Default.Webhooks_CreateOrUpdateWebhookAsync(webhookName, applicationId, configuration, active, planName, createVariables, webhookId);
    /// <summary>
    /// The id goes to the routine as $1.
    /// </summary>
    public static Task Webhooks_DeleteWebhookAsync(int? webhookId) => Context.Default.Webhooks_DeleteWebhookAsync(webhookId);

    partial class Context
    {
        /// <summary>Active webhooks only, unless includeInactive is Yes.</summary>
        public List<Webhooks_Extended> Webhooks_GetWebhooks(YNIndicator? includeInactive) => this.Rows<Webhooks_Extended>("Webhooks_GetWebhooks", includeInactive);
        /// <summary>By id, or by name (any case) when no id is given.</summary>
        public Webhooks_Extended Webhooks_GetWebhook(int? webhookId, string webhookName = null) => this.Rows<Webhooks_Extended>("Webhooks_GetWebhook", webhookId, webhookName).FirstOrDefault();
        public async Task<Webhooks_Extended> Webhooks_GetWebhookAsync(int? webhookId, string webhookName = null) => (await this.RowsAsync<Webhooks_Extended>("Webhooks_GetWebhook", webhookId, webhookName)).FirstOrDefault();
        /// <summary>A new webhook when no id is given; a name already used (any case) is refused by the unique index.</summary>
        public Task Webhooks_CreateOrUpdateWebhookAsync(string webhookName, int? applicationId, string configuration, YNIndicator? active, string planName, YNIndicator? createVariables, int? webhookId)
            => this.CallAsync("Webhooks_CreateOrUpdateWebhook", webhookName, applicationId, configuration, active, planName, createVariables, webhookId);
        public Task Webhooks_DeleteWebhookAsync(int? webhookId) => this.CallAsync("Webhooks_DeleteWebhook", webhookId);
    }
}
