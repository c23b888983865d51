/*
 * Shows a modal that asks the user to confirm deleting the webhook whose ID comes from the query
 * string, and deletes it only when the confirm button posts back. The privilege check loads the
 * same webhook on its own to decide whether to check at application scope. If no webhook has that
 * ID, the page renders no message and no buttons.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.ExecutionEngine;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AutomaticBuildTriggers;

[ModalPage(MinimumHeight = 300)]
[PageTitle("Delete Webhook")]
[CanonicalUrl("/administration/webhooks/delete")]
internal sealed class DeleteWebhookPage : BuildMasterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int WebhookId { get; set; }

    /// <summary>
    /// Builds the page URL with the ID as its only query-string argument, so links to this page
    /// need no other value.
    /// </summary>
    public static string BuildUrl(int webhookId) => HttpArgumentProvider.BuildUrl<DeleteWebhookPage>(Arg(nameof(WebhookId), webhookId));

    protected override async Task CreateChildControlsAsync()
    {
        // A missing webhook ends the method here, so the user only sees the empty modal and cannot
        // trigger a delete.
        var webhook = await DB.Webhooks_GetWebhookAsync(this.WebhookId);
        if (webhook == null)
            return;

        this.Title = "Delete " + webhook.Webhook_Name + " Webhook";

        this.MainContent.Add(
            InfoBox.Warning(new SimpleHtml.P("Are you sure you want to delete the \"" + webhook.Webhook_Name + "\" webhook?")),
            new ActionButtonContainer(new PostBackButtonLink
            {
                InnerText = "Delete Webhook",
                ClickAsync = async () =>
                {
                    // The delete uses the query-string ID at click time rather than the record
                    // loaded above, and the modal closes only after the delete has finished.
                    await DB.Webhooks_DeleteWebhookAsync(this.WebhookId);
                    this.CloseModalWindow();
                }
            }, new CloseModalButtonLink())
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
        // ValidatePrivileges returns void and cannot await, so it uses the synchronous lookup
        // instead of the async one used when building the page.
        var webhook = DB.Webhooks_GetWebhook(this.WebhookId);
        // Webhooks tied to an application need Monitors_ManageMonitors for that application; global ones,
        // and unknown IDs, need Monitors_ManageMonitors.
        if (webhook != null && webhook.Application_Id != null)
        {
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Monitors_ManageMonitors, applicationId: webhook.Application_Id);
        }
        else
        {
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Monitors_ManageMonitors);
        }
    }
}
