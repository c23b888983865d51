/*
 * Confirms and performs deletion, in a modal, of the API key named by the ApiKeyId argument. A
 * missing key closes the modal at once and refreshes the parent. The Delete button's postback
 * removes the key and then does the same.
 */
using Privobex.BuildMaster.Data;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ApiKeys
{
    [ModalPage]
    [CanonicalUrl("/administration/api-keys/delete")]
    [PageTitle("Delete API Key")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Admin_ManageSecurity)]
    internal sealed class DeleteApiKeyPage : BuildMasterSimplePage
    {
        public static string BuildUrl(int apiKeyId) => BuildUrl<DeleteApiKeyPage>(Arg("ApiKeyId", apiKeyId));

        [QueryStringArgument]
        public int ApiKeyId { get; set; }

        protected override void CreateChildControls()
        {
            var key = DB.ApiKeys_GetApiKey(this.ApiKeyId);
            // When the lookup returns null, for instance for a key already deleted in another
            // window, the modal closes before any controls are built.
            if (key == null)
            {
                this.CloseModalWindow(refreshParent: true);
                return;
            }

            var btnUpdate = new PostBackButtonLink("Delete API Key", () =>
            {
                // Deletes by the query-string id rather than the fetched key object, then
                // refreshes the parent so the overview list drops the row.
                DB.ApiKeys_DeleteApiKey(this.ApiKeyId);
                this.CloseModalWindow(refreshParent: true);
            })
            {
                Class = "button solid red"
            };

            this.MainContent.Add(
                InfoBox.Warning(
                    new P("Deleting this API key may remove third-party access to the BuildMaster Native API. To restore access, you may create a new key.")
                ),
                new ActionButtonContainer(
                    btnUpdate,
                    new CloseModalButtonLink { InnerText = "Cancel" }
                )
            );
        }
    }
}
