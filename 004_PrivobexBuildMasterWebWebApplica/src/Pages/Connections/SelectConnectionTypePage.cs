/*
 * Shows a modal pick list of four connection kinds: Git repository, CI project, issue tracker
 * project and Docker repository. Each item links to that kind's own creation page and carries the
 * optional application id along. The page requires the connection-management task, and it exposes
 * the application id through ISecuredByApplication so the check can be scoped to that application.
 * A secondary button leads to the general secure resource type picker for kinds not listed here.
 */
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.CI;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Docker;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.IssueTracker;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections;

[CanonicalUrl("/connections/select")]
[PageTitle("Select Connection Type")]
[SecuredTaskRequired(BuildMasterSecuredTask.Connections_ManageConnections)]
[ModalPage]
internal sealed class SelectConnectionTypePage : BuildMasterSimplePage, ISecuredByApplication
{
    [IdQueryStringArgument]
    public ApplicationId? ApplicationId { get; set; }
    /// <summary>
    /// A missing id is reported as default(ApplicationId) instead of null, because the interface
    /// needs a non-nullable value.
    /// </summary>
    ApplicationId ISecuredByApplication.ApplicationId => this.ApplicationId ?? default;

    /// <summary>
    /// The nullable id is passed through as given; the pages linked below receive default when it
    /// is null.
    /// </summary>
    public static string BuildUrl(ApplicationId? applicationId) => HttpArgumentProvider.BuildUrl<SelectConnectionTypePage>(Arg(nameof(ApplicationId), applicationId));

    protected override void CreateChildControls()
    {
        // Every link target is built up front, using the same id fallback as the security
        // interface. The gray, non-solid "Show Others..." button sits at the left of the action
        // bar, beside the close button.
        this.MainContent.Add(
            new PickList2([
                new PickListItem2(SelectGitConnectionPage.BuildUrl(ApplicationId ?? default), "Git Repository", "Connect to a service like GitLab, AzureDevOps, BitBucket, etc. to build and monitor branches, " +
                    "as well as tag releases after deployment."),
                new PickListItem2(SelectCIConnectionPage.BuildUrl(ApplicationId ?? default), "CI Project", "Connect to a CI tool like Jenkins or TeamCity to import build artifacts, monitor new builds, " +
                    "and deploy those artifacts to different environments."),
                new PickListItem2(NewIssueTrackerConnectionPage.BuildUrl(ApplicationId ?? default), "Issue Tracker Project", "Connect to an Issue Tracker like Jira, AzureDevOps, GitHub, or YouTrack to pull issues and gate deploys."),
                new PickListItem2(CreateDockerRepositoryPage.BuildUrl(ApplicationId ?? default), "Docker Repository", "Connect to a docker repository to push, pull, and tag container images.")
            ]),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(SelectSecureResourceTypePage.BuildUrl(ApplicationId ?? default), "Show Others...") { Color = ButtonColor.Gray, Solid = false }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
