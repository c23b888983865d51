/*
 * Renders a modal that lets a user pick a project on a CI server and attach it to an application
 * as a secure resource of type "C". The credential ID from the query string is loaded and its
 * stored XML is deserialized into credentials. The credentials' concrete type selects the CI
 * service, whose project list is cached per credential. A connection error or an empty list ends
 * the page with a warning box instead of the form. On save, the chosen project is stored, its
 * builds are synced, and the user is redirected based on whether the application is still a draft.
 */
using System.Runtime.Caching;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Extensibility.CIServers;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.CI;

/// <summary>
/// Connects an application to a project on a CI server.
/// </summary>
[ModalPage]
[CanonicalUrl("/connections/ci/new-project")]
[SecuredTaskRequired(BuildMasterSecuredTask.Connections_ManageConnections)]
internal sealed class CreateCIProjectPage : BuildMasterSimplePage, ISecuredByApplication
{
    /// <summary>
    /// Shared by every request to this page and keyed only by the credential ID, so two
    /// applications using the same credential within the expiry window see the same fetched project
    /// list.
    /// </summary>
    private static readonly MemoryCache projectsCache = new("CreateCIProjectPage_projects");

    [QueryStringArgument]
    public int SecureCredentialId { get; set; }

    [IdQueryStringArgument]
    public ApplicationId ApplicationId { get; set; }

    public static string BuildUrl(int secureCredentialId, ApplicationId applicationId)
    {
        return BuildUrlBase<CreateCIProjectPage>(
            Arg(nameof(SecureCredentialId), secureCredentialId),
            Arg(nameof(ApplicationId), applicationId)
        );
    }

    protected override async Task CreateChildControlsAsync()
    {
        // A missing credential row aborts page creation with an exception rather than rendering an
        // error box.
        var credentialInfo = DB.Credentials_GetCredential(this.SecureCredentialId)
            ?? throw new ArgumentException(nameof(this.SecureCredentialId));

        // The concrete subclass produced here matters, because its runtime type is what the next
        // step uses to find the CI service.
        var credentials = Persistence.DeserializeFromPersistedObjectXml<CIServiceCredentials>(credentialInfo.Configuration_Xml, true)
            ?? throw new InvalidOperationException();

        var serviceInfo = CIServerConnection.GetServiceFromType(credentials.GetType())
            ?? throw new InvalidOperationException("Unknown ServiceType");

        var application = ApplicationCache.GetApplication(this.ApplicationId)
            ?? throw new InvalidOperationException($"Application ID={this.ApplicationId} not found");

        var isDraft = application.IsDraft;

        // Draft applications keep the default title; they get an explanatory box further down
        // instead.
        if (!isDraft)
        {
            this.Title = $"Connect to {serviceInfo.ServiceName} {serviceInfo.ProjectDisplayName}";
        }

        CIProjectInfo[] projects;
        try
        {
            var key = this.SecureCredentialId.ToString();
            // On a miss the service is queried and the whole async sequence is buffered into an
            // array, honoring the request's cancellation token.
            if (!projectsCache.Contains(key))
            {
                var value = key;
                var fetchedProjects = await serviceInfo.GetProjectsAsync(credentials)
                    .ToArrayAsync(this.Context.CancellationToken);

                // With the 30-second sliding expiration, each read of the entry pushes its expiry
                // back, so repeated page loads for one credential keep reusing the same list.
                // MemoryCache.Add does not overwrite a key that is already present.
                projectsCache.Add(value, fetchedProjects, new CacheItemPolicy() { SlidingExpiration = TimeSpan.FromSeconds(30) });
            }

            projects = (CIProjectInfo[])projectsCache[key]!;
        }
        catch (Exception ex)
        {
            // Any failure while fetching or reading the cached list lands here, and the exception
            // message is shown to the user.
            var infoBox = InfoBox.Error
            (
                new H2($"Error Connecting to {serviceInfo.ServiceName}"),
                new P("The following error was reported while connecting: " + ex.Message),
                new P("Errors connecting are usually related to incorrect API Urls, missing account permissions, or firewall/proxy errors.")
            );
            
            // The Edit Credentials link appears only when the user may manage connections for the
            // credential's application.
            if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Connections_ManageConnections, applicationId: credentialInfo?.Application_Id))
            {
                infoBox.Controls.Add(new ActionButtonContainer(
                    new ButtonLink(EditCICredentialsPage.BuildUrl(this.SecureCredentialId), "Edit Credentials")
                ));
            }

            this.MainContent.Add(
                infoBox,
                new ActionButtonContainer(new CloseNewApplicationModalButtonLink(this.ApplicationId, "Cancel"))
            );

            return;
        }

        // A successful call that returns no projects is treated separately from an error and is
        // shown as a warning.
        if (projects.Length == 0)
        {
            var infoBox = new CuteInfoBox($"Connected to {serviceInfo.ServiceName}, but...",
                $"No {serviceInfo.ProjectDisplayName}s were returned when querying the service. This often means that the account specified lacks the required permission.",
                "shrug.svg"
            );
            infoBox.BoxType = InfoBoxType.Warning;

            if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Connections_ManageConnections, applicationId: credentialInfo.Application_Id))
            {
                infoBox.Controls.Add(new ActionButtonContainer(
                    new ButtonLink(EditCICredentialsPage.BuildUrl(this.SecureCredentialId), "Edit Credentials")
                ));
            }

            this.MainContent.Add(
                infoBox,
                new ActionButtonContainer(new CloseNewApplicationModalButtonLink(this.ApplicationId, "Cancel"))
            );

            return;
        }

        // The list is non-empty here, so for drafts this box always shows, reporting how many
        // projects were found.
        if (isDraft && projects.Length > 0)
            this.MainContent.Add(
                new CuteInfoBox($"Select a {serviceInfo.ServiceName} {serviceInfo.ProjectDisplayName}",
                $"BuildMaster successfully connected with {credentials.GetCredentialDescription()}, and can and access {projects.Length} {serviceInfo.ProjectDisplayName}s.",
                "run-ci.svg"));

        var ddlProjects = new Select2()
        {
            GetOptionsAsync = (searchString, context) =>
            {
                // Large lists need a search term before any options appear. For example, with 15
                // projects an empty search lists all 15, but with 50 projects it lists none until
                // the user types.
                if (string.IsNullOrEmpty(searchString) && projects.Length > 20) return AsyncEnumerable.Empty<Option>();

                // A project matches when its ID or display name contains the search text, ignoring
                // case. The option label falls back to the ID when there is no display name, and
                // the value is always the ID.
                IEnumerable<Option> options = projects
                    .Where(p => string.IsNullOrEmpty(searchString) || p.Id.Contains(searchString, StringComparison.OrdinalIgnoreCase) || p.DisplayName?.Contains(searchString, StringComparison.OrdinalIgnoreCase) == true)
                    .Select(p => new Option(p.DisplayName ?? p.Id, p.Id));

                return options.Take(20).ToAsyncEnumerable();
            },
            ServerValidateIfNullOrEmpty = true,
            PlaceHolder = $"Search for a project...",
            ServerValidate = val =>
            {
                // ServerValidateIfNullOrEmpty makes this run even when nothing is selected, so an
                // empty choice reports "Required".
                if (string.IsNullOrEmpty(val))
                    return new ValidationResults(false, "Required");

                // Duplicates are detected by name, and the stored resource name is the project ID,
                // so selecting an ID that this application already has under type "C" is rejected.
                if (DB.SecureResources_GetSecureResourceByName(val, this.ApplicationId, "C") == null)
                    return true;
                else
                    return new ValidationResults(false, "Project already added to application.");
            }
        };

        var savePlanLink = new PostBackButtonLink(
            isDraft ? "Set Application Name »" : $"Save {serviceInfo.ProjectDisplayName}",
            async () =>
            {
                // The service supplies the concrete CIProject subclass to create, and the selected
                // ID and its display name from the fetched list are copied onto it.
                var planCreationInfo = (CIProject)Activator.CreateInstance(serviceInfo.ProjectType)!;
                planCreationInfo.ProjectId = ddlProjects.SelectedValue;
                planCreationInfo.ProjectDisplayName = projects.First(p => p.Id == ddlProjects.SelectedValue).DisplayName;

                // The project ID becomes the secure resource's name; this is the same name the
                // duplicate check in ServerValidate looks up.
                var resourceKey = planCreationInfo.ProjectId ?? "";
                var planId = DB.SecureResources_CreateOrUpdateSecureResource(
                    secureResourceName: resourceKey,
                    description: null,
                    applicationId: this.ApplicationId,
                    secureResourceType_Code: "C",
                    configuration_Xml: Persistence.SerializeToPersistedObjectXml(planCreationInfo),
                    credentialName: credentialInfo?.QualifiedName).Value;

                // Build history is synced before redirecting so that the next page has job and
                // build data to show.
                var connection = CIServerConnection.FromSecureResourceId(planId);
                //syncs job and build history information
                await connection.SyncCIBuildsAsync(false, this.Context.CancellationToken);

                // Drafts continue to the naming step with the new resource ID; existing
                // applications go to the project's details page.
                if (isDraft)
                {
                    this.Context.Response.Redirect(NameNewApplicationPage.BuildUrl(this.ApplicationId, planId));
                }
                else
                {
                    this.Context.Response.Redirect(CIProjectDetailsPage.BuildUrl(planId));
                }
            }
        );

        this.MainContent.Add(new SlimFormField($"{serviceInfo.ProjectDisplayName}:", ddlProjects));

        // Only the button order differs: drafts put Cancel first, while existing applications put
        // Save first.
        if (isDraft)
        {
            this.MainContent.Add(
                new ActionButtonContainer(
                    new CloseNewApplicationModalButtonLink(this.ApplicationId, "Cancel"),
                    savePlanLink
                )
            );
        }
        else
        {
            this.MainContent.Add(
                new ActionButtonContainer(
                    savePlanLink,
                    new CloseNewApplicationModalButtonLink(this.ApplicationId, "Cancel")
                )
            );
        }
    }
}
