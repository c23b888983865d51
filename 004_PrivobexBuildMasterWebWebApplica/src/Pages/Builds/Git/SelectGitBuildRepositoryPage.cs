/*
 * Shows the application's Git connections in a modal pick list so the user can choose the
 * repository for a new build. Each item links to CreateGitBuildPage with the connection's secure
 * resource id, and a close button dismisses the modal.
 */
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Git
{
    [ModalPage]
    [PageTitle("Select Git Repository")]
    [CanonicalUrl("/builds/git/create/select-repository")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Builds_CreateBuild)]
    internal sealed class SelectGitBuildRepositoryPage : CreateBuildPageBase
    {
        /// <summary>
        /// Only the application id goes into the URL, because the repository has not been chosen
        /// yet.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId) => HttpArgumentProvider.BuildUrl<SelectGitBuildRepositoryPage>(Arg("ApplicationId", applicationId));

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new PickList2(
                    from c in GitConnection.GetConnections(this.ApplicationId)
                    select new PickListItem2(CreateGitBuildPage.BuildUrl(this.ApplicationId, secureResourceId: c.ResourceInfo.SecureResource_Id), c.ConnectionName, $"A {c.Service?.ServiceName ?? "Git"} {c.Service?.RepositoryDisplayName ?? "Repository"}.")
                    {
                        // A generic repository has no Service: it is named as Git, and the icon is left unset.
                        IconUrl = c.Service?.GetIconUrl()
                    }
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
