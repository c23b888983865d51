/*
 * Shows a confirmation modal for deleting a Git repository secure resource. On confirmation it
 * removes the local repository copy, deletes the database record, and closes the modal while
 * refreshing the page that opened it.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Git;

[ModalPage]
[PageTitle("Delete Git Repository")]
[CanonicalUrl("/connections/git/delete-repository")]
internal sealed class DeleteGitRepositoryPage : BuildMasterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int SecureResourcelId { get; set; }

    public static string BuildUrl(int secureResourcelId)
        => BuildUrlBase<DeleteGitRepositoryPage>(Arg(nameof(SecureResourcelId), secureResourcelId));

    protected override void CreateChildControls()
    {
        // The resource is loaded before the privilege check because that check needs its
        // Application_Id; the null-forgiving operator expects the id to exist.
        var resource = DB.SecureResources_GetSecureResource(this.SecureResourcelId)!;
        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: resource.Application_Id);

        this.MainContent.Add(
            InfoBox.Error(
                new P("Are you sure you want to delete the " + resource.SecureResource_Name + " repository?"),
                new P("This may cause build or deployment errors in this project.")
            ),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Delete Repository",
                    async () =>
                    {
                        // Local files are removed while the loaded resource is still in hand,
                        // before its database row is deleted.
                        await GitLocalRepo.DeleteAsync(resource);

                        await DB.SecureResources_DeleteSecureResourceAsync(resource.SecureResource_Id);

                        this.CloseModalWindow(refreshParent: true);
                    }
                ),
                new CloseModalButtonLink()
            )
        );

        base.CreateChildControls();
    }

    /// <summary>
    /// Left empty; this page runs its own privilege check in CreateChildControls, where the
    /// resource's application is known.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
