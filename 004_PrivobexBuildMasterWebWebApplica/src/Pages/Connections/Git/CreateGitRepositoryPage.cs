/*
 * Renders a modal form for picking a namespace and a repository from a Git service reached through
 * a stored credential, and saves the choice as a secure resource of an application.
 * CreateChildControlsAsync loads the credential and deserializes it into GitServiceCredentials.
 * Its runtime type picks the service description, which supplies display names and the queries for
 * namespaces and repositories. If the namespace query throws, the page shows an error box; if it
 * returns nothing, a warning; otherwise it builds the form. The local functions GetRepositories
 * and SubmitAsync capture that call's controls, credentials and service. Namespace and repository
 * lists are kept in two process-wide MemoryCache instances, each entry dropped after 30 seconds
 * without access.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Caching;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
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

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Git;

[ModalPage]
[CanonicalUrl("/connections/git/new-repository")]
[SecuredTaskRequired(BuildMasterSecuredTask.Credentials_ManageCredentials)]
internal sealed class CreateGitRepositoryPage : BuildMasterSimplePage, ISecuredByApplication
{
    /// <summary>
    /// Keys are "{credentialId}::{namespace}", so each namespace listed through the same credential
    /// gets its own cached array of repository names.
    /// </summary>
    private static readonly MemoryCache repoCache = new("CreateGitRepositoryPage_Repo");
    /// <summary>
    /// Keyed by the credential id alone, so every request using the same credential shares one
    /// sorted namespace array.
    /// </summary>
    private static readonly MemoryCache namespaceCache = new("CreateGitRepositoryPage_Namspac");

    [QueryStringArgument, NotNull]
    public int SecureCredentialId { get; set; }
    [IdQueryStringArgument]
    public ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// The argument names come from nameof, so they match the properties the query string binds to.
    /// </summary>
    public static string BuildUrl(int secureCredentialId, ApplicationId applicationId)
        => BuildUrlBase<CreateGitRepositoryPage>(Arg(nameof(SecureCredentialId), secureCredentialId), Arg(nameof(ApplicationId), applicationId));

    protected override async Task CreateChildControlsAsync()
    {
        // An unknown id and a credential whose application the user may not manage both end in the
        // same ArgumentException. Credentials with no Application_Id skip the per-application
        // check and rely only on the class-level SecuredTaskRequired attribute.
        var credentialInfo = DB.Credentials_GetCredential(this.SecureCredentialId) ?? throw new ArgumentException(nameof(SecureCredentialId));
        if (credentialInfo.Application_Id != null && !WebUserContext.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: credentialInfo.Application_Id))
            throw new ArgumentException(nameof(SecureCredentialId));
        var credentials = Persistence.DeserializeFromPersistedObjectXml<GitServiceCredentials>(credentialInfo.Configuration_Xml, true) ?? throw new InvalidOperationException();
        var serviceInfo = GitConnection.GetServiceFromType(credentials.GetType()) ?? throw new InvalidOperationException("Unknown ServiceType");
        var application = ApplicationCache.GetApplication(this.ApplicationId) ?? throw new InvalidOperationException($"Application ID={this.ApplicationId} not found");

        this.Title = "Connect to " + serviceInfo.ServiceName + " " + serviceInfo.RepositoryDisplayName;

        string[]? namespaces;
        try
        {
            // The cache lookup sits inside the try because the service call runs inside
            // GetNamespacesAsync. A connection failure is therefore caught and shown in an error
            // box instead of failing the page.
            var key = this.SecureCredentialId.ToString();
            if (!namespaceCache.Contains(key))
            {
                // Namespaces are sorted before they are cached, so the dropdown lists them in
                // order, and the fetch observes the request's cancellation token.
                namespaceCache.Add(
                    key,
                    await serviceInfo.GetNamespacesAsync(credentials)
                        .OrderBy(n => n)
                        .ToArrayAsync(Context.CancellationToken),
                    new CacheItemPolicy { SlidingExpiration = TimeSpan.FromSeconds(30) }
                );
            }

            namespaces = (string[]?)namespaceCache[key];
        }
        catch (Exception ex)
        {
            // Any exception stops rendering here. The Edit Credentials button appears only to
            // users who may manage the credential's application, and the return skips the form.
            var errBox = InfoBox.Error([
                new H2("Error Connecting to " + serviceInfo.ServiceName),
                new P("The following error was reported while connecting: " + ex.Message),
                new P("Errors connecting are usually related to incorrect API Urls, missing account permissions, or firewall/proxy errors.")
            ]);

            if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Applications_ManageApplication, applicationId: credentialInfo?.Application_Id))
            {
                errBox.Controls.Add(new ActionButtonContainer(new ButtonLink(EditGitCredentialsPage.BuildUrl(this.SecureCredentialId), "Edit Credentials")));
            }
            
            MainContent.Add(
                errBox,
                new ActionButtonContainer(
                    new CloseNewApplicationModalButtonLink(this.ApplicationId, "Cancel")
                )
            );

            return;
        }

        // An empty list is shown as a likely permissions problem rather than as an error, and it
        // also stops before the form is built.
        if (namespaces.Length == 0)
        {
            var noNamespaceBox = new CuteInfoBox("Connected to " + serviceInfo.ServiceName + ", but...", "No " + serviceInfo.NamespaceDisplayName + "s were returned when querying the service. This often means that the account specified lacks the required permission.", "shrug.svg")
            {
                BoxType = InfoBoxType.Warning,
            };
            if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Applications_ManageApplication, applicationId: credentialInfo.Application_Id))
            {
                noNamespaceBox.Controls.Add(new ActionButtonContainer(new ButtonLink(EditGitCredentialsPage.BuildUrl(this.SecureCredentialId), "Edit Credentials")));
            }

            this.MainContent.Add(noNamespaceBox, new ActionButtonContainer(new CloseNewApplicationModalButtonLink(this.ApplicationId, "Cancel")));

            return;
        }

        this.MainContent.Add(
            new CuteInfoBox(
                "Select a " + serviceInfo.ServiceName + " " + serviceInfo.RepositoryDisplayName,
                "BuildMaster successfully connected with " + serviceInfo.UsernameDisplayName + " \"" + credentials.UserName + "\", and can and access " + $"{namespaces.Length} {serviceInfo.NamespaceDisplayName}s.",
                "run-git.svg"
            )
        );

        // The leading empty Option gives the dropdown a blank value, which the validator and
        // GetRepositories both treat as no namespace chosen.
        Select ddlNamespaces = new(new Option(), namespaces.Select(n => new Option(n, n)));
        // Autocomplete offers at most ten sorted matches from GetRepositories. Validation also
        // runs on empty input and checks three things in order: a namespace is selected, a value
        // is given, and no "R" resource with the combined name exists for this application. For
        // example, namespace "team" and repository "api" are looked up as "team/api".
        AhTextInput ddlRepository = new AhTextInput
        {
            GetAutoCompleteValues = (search, context) => GetRepositories(search, context).OrderBy(r => r).Take(10),
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = val => string.IsNullOrEmpty(ddlNamespaces.SelectedValue)
                ? new(false, serviceInfo.NamespaceDisplayName + " is required")
                : (!string.IsNullOrEmpty(val)
                    ? (DB.SecureResources_GetSecureResourceByName(ddlNamespaces.SelectedValue + "/" + val, this.ApplicationId, "R") is null
                        ? true
                        : new ValidationResults(false, "Repository already added to application.")
                    )
                    : new(false, "Required"))
        };

        // Checked by default; the Hideable below shows the disk-space warning only while this box
        // is unchecked.
        AhCheckboxInput chkClone = new("Sync repository (recommended)")
        {
            Checked = true
        };

        // For a draft application the button leads on to naming the application; otherwise it
        // saves the repository under its service display name.
        var saveLink = new PostBackButtonLink(application.IsDraft ? "Set Application Name »" : "Save " + serviceInfo.RepositoryDisplayName, SubmitAsync);
        this.MainContent.Add(
            new SlimFormField(serviceInfo.NamespaceDisplayName + ":", ddlNamespaces),
            new SlimFormField("Repository:", ddlRepository),
            new SlimFormField(
                "Options:",
                new Div(chkClone),
                new Hideable(new Div(new InfoBox("Without a local repository, you will not be able to browse branches, source code, or commits within BuildMaster. Only select this option if your repository is really large and you wish to save disk space.") { BoxType = InfoBoxType.Warning }))
                    .Add(Hideable.HideIfChecked(chkClone))
            )
        );

        // Draft applications cancel through the new-application close link, which takes the
        // application id; other applications use a plain modal close.
        if (application.IsDraft)
        {
            this.MainContent.Add(
                new ActionButtonContainer(
                    new CloseNewApplicationModalButtonLink(this.ApplicationId, "Cancel"),
                    saveLink
                )
            );
        }
        else
        {
            this.MainContent.Add(
                new ActionButtonContainer(
                    saveLink,
                    new CloseModalButtonLink()
                )
            );
        }

        // Reads the namespace selected when autocomplete runs and yields nothing until one is
        // chosen. Repository names for that credential and namespace are fetched once and cached.
        // Each call then filters the cached array by a case-insensitive substring match, or
        // returns every name when the search is blank or whitespace.
        async IAsyncEnumerable<string> GetRepositories(string? search, AhHttpContext context)
        {
            if (string.IsNullOrEmpty(ddlNamespaces.SelectedValue))
            {
                yield break;
            }

            var cacheKey = $"{this.SecureCredentialId}::{ddlNamespaces.SelectedValue}";

            // The type pattern fails both when the key is missing and when it has expired, and on
            // a hit it binds repos to the cached array.
            if (repoCache[cacheKey] is not string[] repos)
            {
                repos = await serviceInfo.GetRepositoryNamesAsync(credentials, ddlNamespaces.SelectedValue).ToArrayAsync(context.CancellationToken);
                repoCache.Add(cacheKey, repos, new CacheItemPolicy { SlidingExpiration = TimeSpan.FromSeconds(30) });
            }

            if (repos.Length == 0)
            {
                yield break;
            }

            foreach (var repo in repos)
            {
                if (string.IsNullOrWhiteSpace(search) || repo.Contains(search, StringComparison.OrdinalIgnoreCase))
                {
                    yield return repo;
                }
            }
        }

        async Task SubmitAsync()
        {
            // RepositoryType is created by reflection, so it must derive from GitServiceRepository
            // and have a parameterless constructor. The null-forgiving reads depend on the
            // validator having required both values.
            var repo = (GitServiceRepository)Activator.CreateInstance(serviceInfo.RepositoryType)!;
            repo.Namespace = ddlNamespaces.SelectedValue!;
            repo.RepositoryName = ddlRepository.Value!;
            repo.SyncLocal = chkClone.Checked;

            // The name "namespace/repository" is the same string the validator checked for
            // duplicates. CreateOrUpdate's nullable result is unwrapped with .Value to get the new
            // resource id.
            var optionName = repo.Namespace + "/" + repo.RepositoryName;
            var newGitId = DB.SecureResources_CreateOrUpdateSecureResource(
                secureResourceName: optionName,
                description: null,
                applicationId: this.ApplicationId,
                secureResourceType_Code: "R",
                configuration_Xml: Persistence.SerializeToPersistedObjectXml(repo),
                credentialName: credentialInfo.QualifiedName
            ).Value;
            
            // Sync starts only after the resource row exists, because the connection is built from
            // the new resource id.
            if (chkClone.Checked)
            {
                await GitConnection.FromSecureResourceId(newGitId).BeginSyncAsync();
            }

            // A draft continues to naming the application with the new repository id; otherwise
            // the user goes to the sync status page for that repository.
            if (application.IsDraft)
            {
                this.Context.Response.Redirect(NameNewApplicationPage.BuildUrl(this.ApplicationId, newGitId));
            }
            else
            {
                this.Context.Response.Redirect(CloneGitRepositoryStatusPage.BuildUrl(newGitId));
            }
        }
    }
}
