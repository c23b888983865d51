/*
 * Shows a modal prompt asking the user to confirm deleting one secure resource, named by the id in
 * the query string, and deletes it when they confirm. The resource is loaded and the
 * connection-management privilege is checked against its application before any controls are
 * built. The delete button's post-back handler then removes the record and closes the modal.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections;

[PageTitle("Delete Connection")]
[CanonicalUrl("/connections/issues/delete-project")]
[ModalPage]
internal sealed class DeleteConnectionPage : BuildMasterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int SecureResourcelId { get; set; }

    public static string BuildUrl(int secureResourcelId) => BuildUrlBase<DeleteConnectionPage>(Arg(nameof(SecureResourcelId), secureResourcelId));

    protected override void CreateChildControls()
    {
        // Throws InvalidOperationException when the id matches no row, so the prompt is never
        // rendered for a missing resource.
        var resource = DB.SecureResources_GetSecureResource(this.SecureResourcelId) ?? throw new InvalidOperationException($"Resource ID={this.SecureResourcelId} not found");
        // The check is scoped to the application the resource belongs to, so it can only run after
        // the lookup above.
        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Connections_ManageConnections, applicationId: resource.Application_Id);

        this.MainContent.Add(
            InfoBox.Error(
                new P("Are you sure you want to delete the " + resource.SecureResource_Name + " connection?"),
                new P("This may cause build or deployment errors in this project.")
            ),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Delete Connection",
                    async () =>
                    {
                        // Runs on post back and deletes by the id of the row captured when the
                        // controls were built, then closes the modal; without the close, the modal
                        // would stay open on a deleted resource.
                        await DB.SecureResources_DeleteSecureResourceAsync(resource.SecureResource_Id);
                        this.CloseModalWindow();
                    }
                ),
                new CloseModalButtonLink()
            )
        );

        // Called last, so the base page sees the content added above.
        base.CreateChildControls();
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
