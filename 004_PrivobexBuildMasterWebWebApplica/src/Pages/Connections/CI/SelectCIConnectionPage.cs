/*
 * Renders a modal where a user picks a CI server connection for an application. By default it
 * lists the application's stored credentials that deserialize as CI service credentials and match
 * a known CI service; each entry links to project creation for that credential. When the
 * SelectService argument is set, or that list comes out empty, it instead shows the installed CI
 * services in two columns, each linking to the credential editor for that service type. The two
 * modes link to each other through URLs from the two BuildUrl overloads.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.Extensibility.CIServers;
using Privobex.Extensibility.Credentials;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.CI;

[ModalPage]
[CanonicalUrl("/connections/ci/select-connection")]
[PageTitle("Select CI Server Connection")]
[SecuredTaskRequired(BuildMasterSecuredTask.Connections_ManageConnections)]
internal sealed class SelectCIConnectionPage : BuildMasterSimplePage, ISecuredByApplication
{
    /// <summary>
    /// Required; CreateChildControls throws if the application cache has no application with this
    /// ID.
    /// </summary>
    [IdQueryStringArgument]
    public ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// When false or absent, the page starts in existing-connection mode; only the "Create New
    /// Connection..." button sets it to true.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool SelectService { get; set; }

    /// <summary>
    /// Leaves out SelectService, so the resulting URL opens the existing-connection list.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId)
    {
        return BuildUrlBase<SelectCIConnectionPage>(
            Arg(nameof(ApplicationId), applicationId)
        );
    }
    /// <summary>
    /// Keeps the current application ID and sets the mode explicitly; used to switch into
    /// service-selection mode.
    /// </summary>
    private string BuildUrl(bool selectService)
    {
        return BuildUrlBase<SelectCIConnectionPage>(
            Arg(nameof(ApplicationId), ApplicationId),
            Arg(nameof(SelectService), selectService)
        );
    }
    protected override void CreateChildControls()
    {
        var application = ApplicationCache.GetApplication(this.ApplicationId) 
            ?? throw new InvalidOperationException($"Application ID={this.ApplicationId} not found");

        // A local function, because it is reached from two places: the SelectService branch and
        // the fallback when no usable connections exist.
        void createSelectCIServiceControls()
        {
            // Creating a new connection needs Connections_ManageConnections as well as the Connections_ManageConnections
            // task the page already requires. Without it, the user sees only the notice and a
            // close button.
            if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.Connections_ManageConnections, applicationId: this.ApplicationId))
            {
                this.MainContent.Add(
                    CuteInfoBox.Unauthorized(BuildMasterSecuredTask.Connections_ManageConnections, applicationId: this.ApplicationId),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
                // Stops here so an unauthorized user never sees the service list.
                return;
            }

            var services = ExtensionsManager.GetCIServerServices().ToList();

            if (services.Count == 0)
                this.MainContent.Add(new CuteInfoBox("No CI Services Found :(", "This likely means that there was an error loading extensions. Please check for issues under Admin > Extensions.", "shrug.svg"));
            else
                this.MainContent.Add(new CuteInfoBox("Let's Connect to a CI Server", "After connecting to a CI service like Jenkins, TeamCity, or AzureDevOps, you can associate a CI project with this project and easily import builds for deployment.", "ci-services.svg"));

            var leftSide = new PickList2();
            var rightSide = new PickList2();
            for (int i = 0; i < services.Count; i++)
            {
                // Even indices go to the left list and odd ones to the right. With five services,
                // indices 0, 2 and 4 go left and 1 and 3 go right, so the left column is never
                // shorter.
                var list = (i % 2 == 0)  ? leftSide : rightSide;

                list.Controls.Add(new PickListItem2
                {
                    Heading = services[i].ServiceName,
                    Href = EditCICredentialsPage.BuildUrl(services[i].GetType(), this.ApplicationId),
                    IconUrl = CIServerConnection.GetIconUrl(services[i].ServiceName),
                });
            }

            ButtonLink useExistingButton;
            // For a draft application the button returns to this page in existing-connection mode.
            // It is hidden when GetConnections returns nothing.
            if (application.IsDraft)
            {
                useExistingButton = new ButtonLink(
                    BuildUrl(this.ApplicationId),
                    "Use existing connection"
                )
                {
                    Visible = CIServerConnection.GetConnections(this.ApplicationId).Any()
                };
            }
            else
            {
                // Target "_top" loads the credentials list in the top-level window rather than
                // inside the modal.
                useExistingButton = new ButtonLink(
                    ListSecureCredentialsPage.BuildUrl(this.ApplicationId),
                    "Edit connections..."
                )
                {
                    Target = "_top"
                };
            }

            useExistingButton.Color = ButtonColor.Gray;
            useExistingButton.Solid = false;

            this.MainContent.Add(
                new TwoColumnContainer(leftSide, rightSide),
                new ActionButtonContainer(
                    [
                        new LeftAlignedButtonContainer(useExistingButton),
                        new CloseNewApplicationModalButtonLink(this.ApplicationId, "Cancel", null),
                    ]
                )
            );
        }

        if (SelectService)
        {
            createSelectCIServiceControls();
            return;
        }

        var existingConnections = new PickList2();
        // Each credential is shown only if it deserializes and maps to a known service; otherwise
        // it is skipped silently.
        foreach (var credential in SDK.GetCredentials(new CredentialResolutionContext(applicationId: this.ApplicationId)))
        {
            CIServiceCredentials credentials;
            try
            {
                credentials = credential.Configuration.DeserializeFromPersistedObjectXml<CIServiceCredentials>(true);
            }
            catch
            {
                // deserialization failures indicate corrupt or corrosive credentials that we'll just hide for now.
                continue;
            }

            // Matches on the runtime type of the deserialized credentials; types with no
            // registered service are left out.
            var service = CIServerConnection.GetServiceFromType(credentials.GetType());
            if (service is null)
            {
                continue;
            }

            var serviceName = service.ServiceName;
            // An absolute URL adds its host in parentheses after the service name. A missing,
            // relative or malformed URL leaves the plain service name.
            if (!string.IsNullOrEmpty(credentials.ServiceUrl) && Uri.TryCreate(credentials.ServiceUrl, UriKind.Absolute, out var uri))
            {
                serviceName += " (" + uri.Host + ")";
            }

            existingConnections.Controls.Add(
                new PickListItem2(
                    CreateCIProjectPage.BuildUrl(credential.Id, this.ApplicationId),
                    serviceName, 
                    credentials.GetCredentialDescription().ToString(),
                    CIServerConnection.GetIconUrl(service.ServiceName)
                )
            );
        }

        // Counts only the entries that survived the filters above, so an application whose
        // credentials all fail still falls through to service selection.
        if (existingConnections.Controls.Count == 0)
        {
            // if the user doesn't have any existing connections, go straight to the create new service page
            createSelectCIServiceControls();
            return;
        }

        // The "Create New Connection..." button reloads this page with SelectService=true to reach
        // the service list.
        this.MainContent.Add(
            new CuteInfoBox("Select a CI server Connection", "You've already connected to a CI server, and you can use the account credentials you've already entered.", "ci-hold.svg"),
            existingConnections,
            new ActionButtonContainer(
                [
                    new LeftAlignedButtonContainer(
                        new ButtonLink(this.BuildUrl(true), "Create New Connection...")
                        {
                            Solid = false,
                            Color = ButtonColor.Blue
                        }
                    ),
                    new CloseNewApplicationModalButtonLink(this.ApplicationId, "Cancel", null)
                ]
            )
        );
    }
}
