/*
 * Loads the retention policy named by the required id. If it is gone, the modal closes and
 * refreshes the parent. Otherwise a warning names the policy by its friendly name, and a red
 * button deletes it by id and then closes the modal, refreshing the parent.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.RetentionPolicies;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Retention
{
    /// <summary>
    /// Modal that confirms and then deletes one retention policy.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/administration/retention/delete")]
    [PageTitle("Delete Retention Policy")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    internal sealed class DeleteRetentionPolicyPage : BuildMasterSimplePage
    {
        public static string BuildUrl(int retentionPolicyId) => BuildUrl<DeleteRetentionPolicyPage>(Arg("RetentionPolicyId", retentionPolicyId));

        [QueryStringArgument]
        public int RetentionPolicyId { get; set; }

        protected override async Task CreateChildControlsAsync()
        {
            var policy = await DB.RetentionPolicies_GetRetentionPolicyAsync(this.RetentionPolicyId);
            // Already deleted or never existed: the modal closes instead of asking about nothing.
            if (policy == null)
            {
                this.CloseModalWindow(refreshParent: true);
                return;
            }

            this.MainContent.Add(
                InfoBox.Warning(new P($"Delete the retention policy \"{policy.GetFriendlyName()}\"? What it purged stays purged; nothing more is purged by it.")),
                new ActionButtonContainer(
                    new PostBackButtonLink("Delete Retention Policy", async () =>
                    {
                        // Deletes by the query-string id, not by the object loaded above. The
                        // parent is refreshed so the policy drops out of its list.
                        await DB.RetentionPolicies_DeleteRetentionPolicyAsync(this.RetentionPolicyId);
                        this.CloseModalWindow(refreshParent: true);
                    })
                    {
                        // Replaces the default button classes with a solid red style.
                        Class = "button solid red"
                    },
                    new CloseModalButtonLink { InnerText = "Cancel" }
                )
            );
        }
    }
}
