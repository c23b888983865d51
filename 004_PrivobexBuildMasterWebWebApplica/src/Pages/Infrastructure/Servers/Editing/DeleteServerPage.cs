/*
 * Modal confirmation page that deletes a server. It shows a warning with Delete and Cancel
 * buttons, and the Delete postback removes the server whose ID the base edit page supplies, then
 * closes the modal.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing;

[ModalPage]
[LicenseNotRequired]
[PageTitle("Delete Server")]
[CanonicalUrl("/servers/delete")]
[SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
internal sealed class DeleteServerPage : EditServerPageBase
{
    /// <summary>
    /// The ID is nullable, so this URL can also be built with no server ID.
    /// </summary>
    public static string BuildUrl(int? serverId) => HttpArgumentProvider.BuildUrl<DeleteServerPage>(Arg("ServerId", serverId));

    protected override void CreateChildControls()
    {
        var deleteButton = new PostBackButtonLink
        {
            InnerText = "Delete Server",
            Class = "button solid red",
            ClickAsync = async () =>
            {
                // The modal closes only after this await completes, so if the deletion throws, the
                // dialog stays open instead of being dismissed.
                await DB.Servers_DeleteServerAsync(base.Server.Server_Id);
                this.CloseModalWindow();
            }
        };

        this.MainContent.Add(
            InfoBox.Warning(new P("Deleting a server will remove it completely from BuildMaster, and may cause operation failures.")),
            new ActionButtonContainer(deleteButton, new CloseModalButtonLink { InnerText = "Cancel" })
        );
    }
}
