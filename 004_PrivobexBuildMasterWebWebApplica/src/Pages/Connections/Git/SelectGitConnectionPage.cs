/*
 * Lets a user choose how an application connects to Git. By default it lists the saved credentials
 * in the application's credential context that deserialize as GitServiceCredentials and map to a
 * loaded Git service, each linking to repository creation with that credential. If the
 * SelectService flag is set, or no credential qualifies, it shows the service chooser from the
 * local function instead. That chooser lists each loaded Git service, linking to the credentials
 * editor, and adds a link for a generic Git repository. Draft applications get different secondary
 * and close buttons than existing ones.
 */
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Git;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Git;

/// <summary>
/// Creating an application is enough to open the page; creating a new service connection also
/// requires Credentials_ManageCredentials, which is checked in CreateSelectGitServiceControls.
/// </summary>
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_CreateApplication)]
[ModalPage(MinimumHeight = 500)]
[CanonicalUrl("/connections/git/select-connection")]
internal sealed class SelectGitConnectionPage : BuildMasterSimplePage, ISecuredByApplication
{
    [IdQueryStringArgument]
    public ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// Optional flag; when true, the page skips the existing-credential list and goes straight to
    /// the service chooser.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool SelectService { get; set; }


    public static string BuildUrl(ApplicationId applicationId) => BuildUrlBase<SelectGitConnectionPage>(Arg(nameof(ApplicationId), applicationId));
    /// <summary>
    /// Private overload that keeps the current application id and adds the flag; the "Create New
    /// Connection..." button uses it with true.
    /// </summary>
    private string BuildUrl(bool selectService) => BuildUrlBase<SelectGitConnectionPage>(Arg(nameof(ApplicationId), ApplicationId), Arg(nameof(SelectService), selectService));

    protected override void CreateChildControls()
    {
        // A missing application throws InvalidOperationException rather than an HTTP 404.
        var application = ApplicationCache.GetApplication(this.ApplicationId)
            ?? throw new InvalidOperationException($"Application ID={this.ApplicationId} not found");

        // Local function so the flag path and the empty-list fallback share one chooser; it
        // captures application and reads its IsDraft flag.
        void CreateSelectGitServiceControls()
        {
            // Without credential-management rights the user sees an unauthorized box with only a
            // close button, and the function returns before any service is listed.
            if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: this.ApplicationId))
            {
                this.MainContent.Add(
                    CuteInfoBox.Unauthorized(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: this.ApplicationId),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
                return;
            }

            var gitServices = ExtensionsManager.GetGitServices().ToList();
            
            // With zero services the code still goes on: the columns stay empty, but the generic
            // repository link and the buttons are still added.
            if (gitServices.Count == 0)
            {
                this.MainContent.Add(
                    new CuteInfoBox(
                        "No Git Services Found :(", 
                        "This likely means that there was an error loading extensions. Please check for issues under Admin > Extensions.",
                        "shrug.svg"
                    )
                );
            }
            else
            {
                this.MainContent.Add(
                    new CuteInfoBox(
                        "Let's Connect to a Git Service", 
                        "After connecting to a Git service like GitHub, GitLab, or AzureDevOps, you can connect a Git repository to this application and easily build from branches and commits in your source code.",
                        "git-services.svg"
                    )
                );
            }

            var column1 = new PickList2();
            var column2 = new PickList2();

            for(int i = 0; i < gitServices.Count; i++)
            {
                // Items alternate between columns: even indexes go left and odd indexes go right,
                // so five services give three on the left (0, 2, 4) and two on the right (1, 3).
                var column = i % 2 == 0 ? column1 : column2;
                column.Controls.Add(
                    new PickListItem2
                    {
                        Heading = gitServices[i].ServiceName,
                        Href = EditGitCredentialsPage.BuildUrl(gitServices[i].GetType(), this.ApplicationId),
                        IconUrl = GitServiceExtensions.GetIconUrl(gitServices[i])
                    }
                );
            }
            
            ButtonLink createConnectionButton;

            // For a draft application the button links back to this page without the flag, which
            // is the existing-credential list, and is visible only if the application already has
            // connections. Otherwise it opens the credentials list with target "_top", outside the
            // modal.
            if (application.IsDraft)
            {
                createConnectionButton = new ButtonLink(BuildUrl(this.ApplicationId), "Use existing connection") { Visible = GitConnection.GetConnections(this.ApplicationId).Any() };
            }
            else
            {
                createConnectionButton = new ButtonLink(ListSecureCredentialsPage.BuildUrl(this.ApplicationId), "Edit connections...") { Target = "_top" };
            }

            // Styling is set after the branch so both kinds of button share it.
            createConnectionButton.Color = ButtonColor.Black;
            createConnectionButton.Solid = false;

            this.MainContent.Add(
                new TwoColumnContainer(column1, column2),
                new P("Alternatively, you can ", new A(CreateGenericGitRepositoryPage.BuildUrl(typeof(Privobex.Extensions.Git.GenericGitRepository), this.ApplicationId), "connect to a generic Git repository"), " instead."),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        createConnectionButton
                    ),
                    new CloseModalButtonLink()
                )
            );
        }

        if (SelectService)
        {
            CreateSelectGitServiceControls();

            return;
        }

        var pickList = new PickList2();
        // Each credential whose configuration fails to deserialize as GitServiceCredentials is
        // skipped silently, so other credential types drop out of the list.
        foreach (var credsInfo in SDK.GetCredentials(new CredentialResolutionContext(this.ApplicationId)))
        {
            GitServiceCredentials? gitServiceCreds;
            try
            {
                gitServiceCreds = Persistence.DeserializeFromPersistedObjectXml<GitServiceCredentials>(credsInfo.Configuration);
            }
            catch
            {
                continue;
            }

            // The service is looked up from the credential's runtime type; a null result means no
            // loaded service matches, and the credential is left out.
            var gitService = GitConnection.GetServiceFromType(gitServiceCreds.GetType());
            if (gitService != null)
            {
                string displayName = gitService.ServiceName;
                // The host is added only when ServiceUrl parses as an absolute URI, which gives a
                // heading such as "ServiceName (host)"; otherwise the plain service name is used.
                if (!string.IsNullOrEmpty(gitServiceCreds.ServiceUrl) && Uri.TryCreate(gitServiceCreds.ServiceUrl, UriKind.Absolute, out var uri))
                    displayName = displayName + " (" + uri.Host + ")";

                pickList.Controls.Add(
                    new PickListItem2(
                        href: CreateGitRepositoryPage.BuildUrl(credsInfo.Id, this.ApplicationId),
                        heading: displayName,
                        description: "Connect with username: " + gitServiceCreds.UserName,
                        iconUrl: GitServiceExtensions.GetIconUrl(gitService)
                    )
                );
            }
        }

        // If no credential qualified, the page falls back to the service chooser, just as if
        // SelectService were set.
        if (pickList.Controls.Count == 0)
        {
            CreateSelectGitServiceControls();

            return;
        }

        // Cancel closes through CloseNewApplicationModalButtonLink for a draft application and
        // through a plain close link otherwise.
        this.MainContent.Add(
            new CuteInfoBox("Select a Git service Connection", "You've already connected to a Git service, and you can use the account credentials you've already entered.", "git-hold.svg"),
            pickList,
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(BuildUrl(selectService: true), "Create New Connection...") {
                        Solid = false, 
                        Color = ButtonColor.Blue
                    }
                ),
                application.IsDraft
                    ? new CloseNewApplicationModalButtonLink(this.ApplicationId, "Cancel")
                    : new CloseModalButtonLink()
            )
        );
    }
}
