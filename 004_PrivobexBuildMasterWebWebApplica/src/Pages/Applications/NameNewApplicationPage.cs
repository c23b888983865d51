/*
 * Drives the last steps of a modal wizard that sets up a newly created application from a chosen
 * secure resource. Every page carries the same ApplicationId and SecureResourceId in its query
 * string and hands them on through its static BuildUrl. The naming page saves the name,
 * description, group, raft and slug, and for CI projects it also writes an artifact-import script.
 * It then goes to the development-platform page, going through the clone-status page first when a
 * locally synced git repository is not ready. The platform page either finishes at once or records
 * a platform and asks about Docker, which leads to the deployment-target page or the Docker page.
 * Steps that change settings save them by serializing the application's ApplicationConfiguration
 * into DB.Applications_EditApplication, and except for the ProGet package target the wizard ends
 * by reactivating the application, clearing the application cache and closing the modal on the
 * application overview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Extensibility.CIServers;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensions.Credentials;
using Privobex.Extensions.Git;
using Privobex.Extensions.SecureResources;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    /// <summary>
    /// Collects the application's name, description, group and raft, saves them in one transaction
    /// and routes on to the platform step; opening it needs the Applications_CreateApplication
    /// task.
    /// </summary>
    [CanonicalUrl("/administration/applications/new/name")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_CreateApplication)]
    [ModalPage(MinimumHeight = 500)]
    internal sealed class NameNewApplicationPage : BuildMasterSimplePage, ISecuredByApplication
    {
        /// <summary>
        /// Both identifiers are bound from the query string and passed unchanged to each following
        /// page, so any step can be reopened from its URL alone.
        /// </summary>
        [IdQueryStringArgument]
        public ApplicationId ApplicationId { get; set; }
        [QueryStringArgument]
        public int SecureResourceId { get; set; }

        /// <summary>
        /// Encodes both identifiers as query arguments; the other pages use a BuildUrl of the same
        /// shape to move between steps.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, int secureResourceId) => BuildUrlBase<NameNewApplicationPage>(Arg(nameof(ApplicationId), applicationId), Arg(nameof(SecureResourceId), secureResourceId));

        protected override void CreateChildControls()
        {
            // An unknown ApplicationId becomes an HttpArgumentException naming the argument,
            // instead of a null reference further down.
            var application = ApplicationCache.GetApplication(this.ApplicationId);
            if (application is null)
                throw new HttpArgumentException(nameof(ApplicationId), $"Application ID={this.ApplicationId} does not exist");

            // The secure resource row must exist. Its configuration XML is deserialized here only
            // to choose the source summary and default name, while the create button later reads
            // resourceInfo.Resource.
            var resourceInfo = DB.SecureResources_GetSecureResource(this.SecureResourceId) ?? throw new ArgumentException(nameof(this.SecureResourceId));
            var resource = Persistence.DeserializeFromPersistedObjectXml<SecureResource>(resourceInfo.Configuration_Xml, true);

            MainContent.Add(new CuteInfoBox("Ready to Create Your Application", "Last but not least, select a name for your application. You can rename this application later.", "name-application.svg"));

            // The default name stays null for any resource type other than the three handled
            // below, and in that case no source row is shown either.
            string defaultName = null;
            if (resource is GenericGitRepository genericRepository)
            {
                MainContent.Add(
                    new SlimFormField("Source:", "Generic Git Repository"),
                    new SlimFormField("Remote Url:", genericRepository.RepositoryUrl)
                );
                // A generic repository has no repository name of its own, so the secure resource's
                // name is offered instead.
                defaultName = resourceInfo.SecureResource_Name;
            }
            else if (resource is GitServiceRepository serviceRepository)
            {
                defaultName = serviceRepository.RepositoryName;
                // The service description is looked up from the repository's runtime type, giving
                // a summary made of service name, repository wording and namespace/repository.
                var gitService = GitConnection.GetServiceFromType(serviceRepository.GetType());
                MainContent.Add(new SlimFormField("Source:", $"{gitService.ServiceName} {gitService.RepositoryDisplayName} ({serviceRepository.Namespace}/{serviceRepository.RepositoryName})"));
            }
            else if (resource is CIProject ciProject)
            {
                // CI projects fall back to the project ID when they have no display name, and the
                // same value appears in parentheses in the source row.
                defaultName = ciProject.ProjectDisplayName ?? ciProject.ProjectId;
                var ciService = CIServerConnection.GetServiceFromType(ciProject.GetType());
                MainContent.Add(new SlimFormField("Source:", $"{ciService.ServiceName} {ciService.ProjectDisplayName} ({defaultName})"));
            }

            // Existing group names feed the group field's autocomplete, and an empty list hides
            // that field entirely.
            var groups = DB.ApplicationGroups_GetApplicationGroups().Select(g => g.ApplicationGroup_Name).ToList();

            // Compares case-insensitively against every cached application except this one, so the
            // application never clashes with its own current name. For example, entering "api"
            // fails when another application is named "API".
            bool NameExists(string name) => ApplicationCache.GetApplications(true)
                .Where(app => app.Application_Id != this.ApplicationId.Id)
                .Any(app => app.Application_Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            // A default name that is already taken is replaced by an empty value, so the user must
            // type one, and the same uniqueness check runs on the server when the form posts.
            var txtApplicationName = new AhTextInput
            {
                Required = true,
                Value = defaultName != null && !NameExists(defaultName) ? defaultName : "",
                ServerValidate = val => !NameExists(val) ? (ValidationResults)true : new ValidationResults(false, "Another application with that name exists")
            };
            var txtApplicationDescription = new AhTextArea { Placeholder = "Optional" };
            var txtApplicationGroup = new AhTextInput { Placeholder = "Optional", AutoCompleteValues = groups };
            // Each raft is listed by name as both text and value; the raft row is shown only when
            // there is more than one choice.
            var ddlRafts = new Select(DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Name)));

            // Runs on postback in this order: the optional import script and CI settings, then the
            // slug, the database edit, cache invalidation, and finally the choice of redirect.
            var btnCreate = new PostBackButtonLink("Create Application", async () =>
            {
                // Only CI-project sources get an import script, built from the service's
                // import-artifacts operation type.
                if (resourceInfo.Resource is CIProject project)
                {
                    var service = CIServerConnection.GetServiceFromType(project.GetType()) ?? throw new InvalidOperationException("Application has no CI server connections.");
                    // The first alias not marked obsolete is used; a service whose operation has
                    // no such alias throws here and nothing is saved.
                    var alias = service.ImportArtifactsOperationType.GetCustomAttributes<ScriptAliasAttribute>().FirstOrDefault(a => !a.Obsolete)
                        ?? throw new InvalidOperationException($"CI server service {service.ServiceName} does not have a defined script alias for its import artifacts operation.");
                    // The namespace comes from the operation type's own attribute when present,
                    // otherwise from its assembly's attribute.
                    var scriptNamespace = service.ImportArtifactsOperationType.GetCustomAttribute<ScriptNamespaceAttribute>()?.Namespace
                        ?? service.ImportArtifactsOperationType.Assembly.GetCustomAttribute<ScriptNamespaceAttribute>()?.Namespace;
                    // The script is a template marker line naming ImportArtifactsEditor, followed
                    // by a single call written as namespace::alias.
                    var script = $"##AH:ScriptTemplate=ImportArtifactsEditor\n{scriptNamespace}::{alias.Alias};";

                    // An empty raft selection falls back to the default raft name for this script,
                    // while the application edit below passes null for the raft in the same case.
                    RaftItems.WriteItem(new RaftItemId(new RaftId(AH.NullIf(ddlRafts.SelectedValue, string.Empty) ?? RaftRepository2.DefaultName), this.ApplicationId, RaftItemType.OtterScript, "Import"), script);
                    // These settings change only the in-memory configuration. They persist because
                    // that configuration is serialized into the edit call below.
                    application.ApplicationConfiguration.OnboardingComplete = false;
                    application.ApplicationConfiguration.DisplayBuildDepends = false;
                    application.ApplicationConfiguration.CIBuildsNavText = service.ServiceName;
                }

                // The slug is derived from the name as finally typed, not from the offered
                // default.
                application.ApplicationConfiguration.Slug = ApplicationConfiguration.GenerateSlug(txtApplicationName.Value);

                using var db = new DB.Context();
                // The group lookup or creation runs on this same context inside the transaction,
                // together with the application edit.
                db.BeginTransaction();
                // An empty group field leaves the application without a group instead of creating
                // one with an empty name.
                db.Applications_EditApplication(
                    this.ApplicationId,
                    txtApplicationName.Value,
                    txtApplicationDescription.Value,
                    !string.IsNullOrEmpty(txtApplicationGroup.Value) ? db.ApplicationGroups_GetOrCreateApplicationGroup(txtApplicationGroup.Value, null) : null,
                    null,
                    null,
                    application.ApplicationConfiguration.SerializeToPersistedObjectXml(),
                    AH.NullIf(ddlRafts.SelectedValue, string.Empty)
                );
                db.CommitTransaction();
                // The cache is cleared only after the commit, so later pages read the new name and
                // configuration.
                ApplicationCache.Invalidate();

                var nextUrl = SelectNewApplicationDevPlatformPage.BuildUrl(this.ApplicationId, this.SecureResourceId);
                // Only git resources that keep a local synced copy need that copy ready, because
                // the platform step scans it.
                if (resourceInfo.Resource is GitRepository { SyncLocal: true })
                {
                    var conn = new GitConnection(resourceInfo);
                    // Polls the local repository status up to ten times, pausing one second after
                    // each unfinished check, so at most about ten seconds of pauses pass.
                    for (int attempt = 0; attempt < 10; attempt++)
                    {
                        var (_, error, completed) = conn.GetLocalRepositoryStatus();
                        if (completed)
                        {
                            // A finished clone with no error goes straight to the platform step; a
                            // finished clone with an error leaves the loop early.
                            if (error == null)
                            {
                                this.Context.Response.Redirect(nextUrl);
                                return;
                            }
                            break;
                        }

                        await Task.Delay(1000);
                    }

                    // Both a clone that failed and one still running after the last attempt end on
                    // the clone-status page, which is given the platform-step URL to continue to.
                    this.Context.Response.Redirect(CloneGitRepositoryStatusPage.BuildUrl(this.SecureResourceId, nextUrl));
                    return;
                }

                // Resources without a local synced copy skip the status check entirely.
                this.Context.Response.Redirect(nextUrl);
            });

            // The group field hides when no groups exist and the raft field when there is at most
            // one raft; Cancel is a CloseNewApplicationModalButtonLink for this application.
            MainContent.Add(
                new SlimFormField("Application name:", txtApplicationName),
                new SlimFormField("Application description:", txtApplicationDescription) { HelpText = "Application description is rendered using Markdown." },
                new SlimFormField("Group membership:", txtApplicationGroup) { Visible = groups.Count > 0 },
                new SlimFormField("Raft:", ddlRafts) { Visible = ddlRafts.Items.Count > 1 },
                new ActionButtonContainer(
                    new CloseNewApplicationModalButtonLink(this.ApplicationId, "Cancel", null),
                    btnCreate
                )
            );
        }

        /// <summary>
        /// Sets up Docker builds. The user picks a ProGet container feed or none, an image name and
        /// where the Dockerfile lives, and the create button records a registry resource, the
        /// Docker build features and three scripts before finishing the wizard.
        /// </summary>
        [CanonicalUrl("/administration/applications/new/docker")]
        [SecuredTaskRequired(BuildMasterSecuredTask.Applications_CreateApplication)]
        [ModalPage(MinimumHeight = 500)]
        internal sealed class CreateDockerRepositoryPage : BuildMasterSimplePage, ISecuredByApplication
        {
            [IdQueryStringArgument]
            public ApplicationId ApplicationId { get; set; }
            [QueryStringArgument]
            public int SecureResourceId { get; set; }

            public static string BuildUrl(ApplicationId applicationId, int secureResourceId) => BuildUrlBase<CreateDockerRepositoryPage>(Arg(nameof(ApplicationId), applicationId), Arg(nameof(SecureResourceId), secureResourceId));

            protected override async Task CreateChildControlsAsync()
            {
                // The application's current name seeds the image-name field through
                // SanitizeRepositoryName.
                var application = ApplicationCache.GetApplication(this.ApplicationId);
                var context = new CredentialResolutionContext(this.ApplicationId, null);
                // The git connection is resolved before the form is built and throws for an
                // unknown resource ID; both script editors initialize against it when the button
                // runs.
                var conn = GitConnection.FromSecureResourceId(this.SecureResourceId) ?? throw new ArgumentException(nameof(this.SecureResourceId));
                var txtRepositoryName = new AhTextInput { Placeholder = "Repository name with out ProGet feed prefix", Required = true, ServerValidate = CommonNameValidator.DockerRepository, Value = SanitizeRepositoryName(application.Application_Name) };
                // The list starts with a blank option, so nothing is preselected, and an option
                // labelled Not specified whose value is "__ahnull"; option creation lets users
                // type their own credential/feed value.
                var ddlPackageSource = new Select2(
                    new Option(),
                    new Option("Not specified", "__ahnull")) { AllowOptionCreation = true };
                // Any exception while reading credentials or listing feeds stops the listing and
                // keeps the options added so far, so the page still renders.
                try
                {
                    // Every stored credential is checked, and only ProGet service credentials are
                    // asked for their Docker feeds.
                    foreach (var info in DB.Credentials_GetCredentials())
                    {
                        if (info.SecureCredentials is ProGetServiceCredentials credentials)
                        {
                            var client = credentials.GetClient();
                            await foreach (var feed in client.ListDockerFeedsAsync())
                            {
                                // The value is always credential/feed. The label shortens to
                                // feed::name only for the credential whose qualified name is
                                // global::ProGet in any letter case, so its feed docker shows as
                                // feed::docker but posts global::ProGet/docker.
                                ddlPackageSource.Items.Add(new Option(
                                    string.Equals("global::ProGet", info.QualifiedName, StringComparison.OrdinalIgnoreCase) ? $"feed::{feed.Name}" : $"{info.QualifiedName}/{feed.Name}",
                                    $"{info.QualifiedName}/{feed.Name}"));
                            }
                        }
                    }
                }
                catch
                {
                }

                // The option values are bool.TrueString and bool.FalseString, and they are
                // compared as strings later to decide whether BuildMaster manages the Dockerfile.
                var ddlDockerfile = new Select(new Option($"Manage my Dockerfile in BuildMaster", bool.TrueString),
                                               new Option("Use Dockerfile stored in git", bool.FalseString));

                // The feed validator accepts the Not specified value or any value containing a
                // slash. It rejects blank input as Required and anything else with the format
                // hint, so myfeed fails while ProGet/myfeed passes. The registry warning shows
                // only while Not specified is selected.
                MainContent.Add(
                    new CuteInfoBox("Let's prepare your application for Docker!", "BuildMaster can help you build a container image for your application and deploy it to a docker host. ", "create-application-docker-config.svg"),
                    new SlimFormField("Push to registry (feed):", ddlPackageSource,
                        new SimpleServerValidator(() => string.IsNullOrWhiteSpace(ddlPackageSource.SelectedValue) ? new ValidationResults(false, "Required") : ddlPackageSource.SelectedValue == "__ahnull" || ddlPackageSource.SelectedValue.Contains('/') ? (ValidationResults)true : new ValidationResults(false, "Expected format: credential/feed")) { Solid = false }, new Hideable((Element?)InfoBox.Warning("A Container Registry is required to use BuildMaster's Docker integration.")) { Hideable.ShowIf(ddlPackageSource, "__ahnull") }),
                    new SlimFormField("Repository (Image) name:", txtRepositoryName),
                    new SlimFormField("Dockerfile:", ddlDockerfile),
                    new ActionButtonContainer(
                        new PostBackButtonLink("Create Application", async () =>
                        {
                            // Choosing Not specified skips every Docker setting and script; the
                            // application is only reactivated and shown.
                            if (ddlPackageSource.SelectedValue != "__ahnull")
                            {
                                // The validator guarantees a slash, so the first part is the
                                // credential name and the second the feed name; ProGet/containers
                                // gives credential ProGet and feed containers.
                                var args = ddlPackageSource.SelectedValue.Split('/');
                                var secureResource = new ProGetDockerRepository { RepositoryName = txtRepositoryName.Value, FeedName = args[1], CredentialName = args[0] };
                                // The registry resource is stored under the image name with
                                // slashes turned into underscores, so team/web becomes team_web.
                                // It is saved with type code D, this application's ID and the
                                // chosen credential.
                                var resourceId = await DB.SecureResources_CreateOrUpdateSecureResourceAsync(
                                    txtRepositoryName.Value.Replace("/", "_"),
                                    description: null,
                                    applicationId: this.ApplicationId,
                                    secureResourceType_Code: "D",
                                    configuration_Xml: secureResource.SerializeToPersistedObjectXml(),
                                    credentialName: secureResource.CredentialName);

                                // The target becomes ContainerRegistry, and the Docker build
                                // feature is added with a bitwise OR so features already set are
                                // kept.
                                application.ApplicationConfiguration.Target = ApplicationTarget.ContainerRegistry;
                                application.ApplicationConfiguration.BuildFeatures |= ApplicationBuildFeatures.Docker;
                                // The Dockerfile feature is added only when BuildMaster is to
                                // manage the file.
                                if (ddlDockerfile.SelectedValue == bool.TrueString)
                                    application.ApplicationConfiguration.BuildFeatures |= ApplicationBuildFeatures.Dockerfile;

                                // The edit keeps the existing name, description and group and
                                // replaces only the serialized configuration.
                                DB.Applications_EditApplication(application.Application_Id,
                                    application.Application_Name, application.Application_Description,
                                    application.ApplicationGroup_Id, configuration_Xml: application.ApplicationConfiguration.SerializeToPersistedObjectXml());

                                // The three OtterScripts are written to the application's own
                                // raft. They are named BuildDockerImage, Tag and Deploy.
                                RaftItems.WriteItem(new RaftItemId(application.RaftId, this.ApplicationId, RaftItemType.OtterScript, "BuildDockerImage"), await CreateBuildAsync());
                                RaftItems.WriteItem(new(application.RaftId, this.ApplicationId, RaftItemType.OtterScript, "Tag"), GetCreateScript());
                                RaftItems.WriteItem(new RaftItemId(application.RaftId, this.ApplicationId, RaftItemType.OtterScript, "Deploy"), await CreateDeployAsync());


                                // Builds the image-build script. The editor gets the file name
                                // Dockerfile only when BuildMaster manages it, and it is
                                // initialized with this page and the git connection before it
                                // produces the script text.
                                async Task<string> CreateBuildAsync()
                                {
                                    var createDockerImage = new CreateDockerImageEditor(ddlDockerfile.SelectedValue == bool.TrueString ? "Dockerfile" : string.Empty);
                                    await createDockerImage.InitializeAsync(this, conn);
                                    return createDockerImage.CreateScript();
                                }

                                async Task<string> CreateDeployAsync()
                                {
                                    // The deploy script comes from the deploy editor set up for
                                    // DockerRun, with the same initialization as the build script.
                                    var createDockerImage = new DeployDockerImageEditor("DockerRun");
                                    await createDockerImage.InitializeAsync(this, conn);
                                    return createDockerImage.CreateScript();
                                }
                            }

                            // Both the Docker path and the Not specified path finish here:
                            // reactivate the application, clear the cache and close the modal on
                            // the overview page.
                            DB.Applications_ReactivateApplication(this.ApplicationId);
                            ApplicationCache.Invalidate();
                            this.CloseModalWindow(ApplicationOverviewPage.BuildUrl(this.ApplicationId.Id));
                        })
                    )
                );
            }

            /// <summary>
            /// Builds the Tag script as one Docker::Tag action whose NewTag argument is the
            /// $ReleaseNumber variable. The action is wrapped in a scoped block and rendered to
            /// text by the script writer.
            /// </summary>
            internal static string GetCreateScript()
            {
                var statement = new ActionStatement("Docker::Tag", new Dictionary<string, string> { ["NewTag"] = "$ReleaseNumber" });
                using var writer = new StringWriter();
                new ScopedStatementBlock([statement])
                    .Write(new ScriptWriter(writer));
                return writer.ToString();
            }

            /// <summary>
            /// Makes an application name usable as an image name. Any run of characters other than
            /// letters, digits, underscore, dot, hyphen and whitespace is removed, then each
            /// whitespace run becomes one underscore; My App (v2)! becomes My App v2 and then
            /// My_App_v2.
            /// </summary>
            internal static string SanitizeRepositoryName(string name)
            {
                var result = Regex.Replace(name, @"[^0-9a-zA-Z_\.\-\s]+", "");
                result = Regex.Replace(result, @"\s+", "_");
                return result;
            }
        }

        /// <summary>
        /// Records where the application will be deployed. The choice only steers later guidance,
        /// and one extra package option appears for the .NET, npm and Python platforms.
        /// </summary>
        [CanonicalUrl("/administration/applications/new/deploy")]
        [SecuredTaskRequired(BuildMasterSecuredTask.Applications_CreateApplication)]
        [ModalPage(MinimumHeight = 500)]
        public sealed class SelectDeployTargetPage : BuildMasterSimplePage, ISecuredByApplication
        {
            [IdQueryStringArgument]
            public ApplicationId ApplicationId { get; set; }
            [QueryStringArgument]
            public int SecureResourceId { get; set; }

            public static string BuildUrl(ApplicationId applicationId, int secureResourceId) => BuildUrlBase<SelectDeployTargetPage>(Arg(nameof(ApplicationId), applicationId), Arg(nameof(SecureResourceId), secureResourceId));

            protected override void CreateChildControls()
            {
                var application = ApplicationCache.GetApplication(this.ApplicationId);
                if (application is null)
                    throw new HttpArgumentException(nameof(ApplicationId), $"Application ID={this.ApplicationId} does not exist");

                // appConfig is the application's configuration object; it is changed in place and
                // serialized back when an item is picked.
                var appConfig = application.ApplicationConfiguration;

                MainContent.Add(
                    new CuteInfoBox("Where will you deploy your Application?", "This choice will only impact the setup guidance and recommended selections when creating scripts, pipelines, etc. ", "add-server.svg"),
                    new PickList2(GetItems())
                );

                // Yields the same four options for every platform, then at most one ProGet package
                // option chosen by the configured development platform; other platforms get none.
                IEnumerable<PickListItem2> GetItems()
                {
                    yield return new PickListItem2(
                        "Windows Server",
                        "Deploy to IIS, as a Windows Services, etc.",
                        () => SetTarget(ApplicationTarget.WindowsServer)
                    );
                    yield return new PickListItem2(
                        "Linux Server",
                        "Deploy to Linux Server as a service.",
                        () => SetTarget(ApplicationTarget.LinuxServer)
                    );
                    yield return new PickListItem2(
                        "File Share",
                        "Deploy to a folder, file share, or ProGet Asset Directory.",
                        () => SetTarget(ApplicationTarget.FileShare)
                    );
                    yield return new PickListItem2(
                        "Azure App Service",
                        "Deploy to an Azure App Service.",
                        () => SetTarget(ApplicationTarget.AzureAppService)
                    );
                    // The package option's title and description follow the configured platform.
                    switch (appConfig.DevelopmentPlatform)
                    {
                        case ApplicationDevelopmentPlatform.DotNet:
                            yield return new PickListItem2(
                                "NuGet Package Published to ProGet",
                                "Build a NuGet package, and then Publish to a ProGet feed.",
                                () => SetTarget(ApplicationTarget.ProGetNuGet)
                            );
                            break;
                        case ApplicationDevelopmentPlatform.Npm:
                            yield return new PickListItem2(
                                "npm Package Published to ProGet",
                                "Build an npm package, and then Publish to a ProGet feed.",
                                () => SetTarget(ApplicationTarget.ProGetNuGet)
                            );
                            break;
                        case ApplicationDevelopmentPlatform.Python:
                            yield return new PickListItem2(
                                "PyPI Package Published to ProGet",
                                "Build a PyPI package, and then Publish to a ProGet feed.",
                                () => SetTarget(ApplicationTarget.ProGetNuGet)
                            );
                            break;
                    }

                    // Runs when an item is picked: it stores the target, saves the configuration,
                    // and then either continues the wizard or ends it.
                    void SetTarget(ApplicationTarget value)
                    {
                        appConfig.Target = value;
                        // A file-share target turns off build dependency display and release usage
                        // before the save.
                        if (value == ApplicationTarget.FileShare)
                        {
                            appConfig.DisplayBuildDepends = false;
                            appConfig.ReleaseUsage = ReleaseUsageSettings.Disabled;
                        }
                        DB.Applications_EditApplication(application.Application_Id, application.Application_Name, application.Application_Description, application.ApplicationGroup_Id, configuration_Xml: appConfig.SerializeToPersistedObjectXml());

                        // The ProGet package target continues to the package-pattern page without
                        // reactivating; every other target finishes the wizard and closes the
                        // modal on the overview.
                        if (value == ApplicationTarget.ProGetNuGet)
                        {
                            this.Context.Response.Redirect(ConfigureNuGetPackagePattern.BuildUrl(this.ApplicationId, this.SecureResourceId));
                        }
                        else
                        {
                            DB.Applications_ReactivateApplication(this.ApplicationId);
                            ApplicationCache.Invalidate();
                            this.CloseModalWindow(ApplicationOverviewPage.BuildUrl(this.ApplicationId.Id));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks whether the application will ship as a container. Both answers are plain links to
        /// the next page with the same two identifiers, and nothing is saved here.
        /// </summary>
        [CanonicalUrl("/administration/applications/new/docker-usage")]
        [SecuredTaskRequired(BuildMasterSecuredTask.Applications_CreateApplication)]
        [ModalPage(MinimumHeight = 500)]
        public sealed class SelectDeployToDockerPage : BuildMasterSimplePage, ISecuredByApplication
        {
            [IdQueryStringArgument]
            public ApplicationId ApplicationId { get; set; }
            [QueryStringArgument]
            public int SecureResourceId { get; set; }

            public static string BuildUrl(ApplicationId applicationId, int secureResourceId) => BuildUrlBase<SelectDeployToDockerPage>(Arg(nameof(ApplicationId), applicationId), Arg(nameof(SecureResourceId), secureResourceId));

            protected override void CreateChildControls()
            {
                MainContent.Add(
                    new CuteInfoBox("Will you be Deploying as a Container?", "BuildMaster can help you build a container image for your application and deploy it to a docker host. ", "create-application-docker-prompt.svg"),
                    new PickList(
                        new PickListItem(
                            SelectDeployTargetPage.BuildUrl(this.ApplicationId, this.SecureResourceId),
                            "No, I am not using Docker",
                            "Instead, I will deploy to Windows, Linux, Azure, etc. or build a library package"
                        ),
                        new PickListItem(
                            CreateDockerRepositoryPage.BuildUrl(this.ApplicationId, this.SecureResourceId),
                            "Yes, I plan on building a Docker image",
                            "Note: this option requires a Docker engine already configured"
                        )
                    )
                );
            }
        }

        /// <summary>
        /// Records the development platform once the application exists, narrowing the list to the
        /// platforms detected in the locally synced repository.
        /// </summary>
        [CanonicalUrl("/administration/applications/new/platform")]
        [SecuredTaskRequired(BuildMasterSecuredTask.Applications_CreateApplication)]
        [ModalPage(MinimumHeight = 500)]
        public sealed class SelectNewApplicationDevPlatformPage : BuildMasterSimplePage, ISecuredByApplication
        {
            [IdQueryStringArgument]
            public ApplicationId ApplicationId { get; set; }
            [QueryStringArgument]
            public int SecureResourceId { get; set; }
            /// <summary>
            /// This optional flag lists every platform regardless of what was detected.
            /// </summary>
            [QueryStringArgument(IsOptional = true)]
            public bool ShowAll { get; set; }

            public static string BuildUrl(ApplicationId applicationId, int secureResourceId) => BuildUrlBase<SelectNewApplicationDevPlatformPage>(Arg(nameof(ApplicationId), applicationId), Arg(nameof(SecureResourceId), secureResourceId));
            /// <summary>
            /// This instance overload keeps the page's two identifiers and adds ShowAll; the Show
            /// all button uses it.
            /// </summary>
            public string BuildUrl(bool showAll) => BuildUrlBase<SelectNewApplicationDevPlatformPage>(Arg(nameof(ApplicationId), this.ApplicationId), Arg(nameof(SecureResourceId), this.SecureResourceId), Arg(nameof(ShowAll), showAll));

            protected override async Task CreateChildControlsAsync()
            {
                var secRes = DB.SecureResources_GetSecureResource(this.SecureResourceId) ?? throw new ArgumentException(nameof(this.SecureResourceId));
                var application = ApplicationCache.GetApplication(this.ApplicationId);
                if (application is null)
                    throw new HttpArgumentException(nameof(ApplicationId), $"Application ID={this.ApplicationId} does not exist");

                // Without a locally synced git repository there is nothing to scan, so the wizard
                // finishes at once: reactivate the application, clear the cache and close the
                // modal on the overview.
                if (secRes.Resource is not GitRepository { SyncLocal: true } gitRepository)
                {
                    DB.Applications_ReactivateApplication(this.ApplicationId);
                    ApplicationCache.Invalidate();
                    this.CloseModalWindow(ApplicationOverviewPage.BuildUrl(this.ApplicationId.Id));
                    return;
                }

                var conn = new GitConnection(secRes);
                // Opens the local copy, honouring the request's cancellation token, and disposes
                // of it when the method ends.
                using var localRepo = await conn.GetLocalRepositoryAsync(Context.CancellationToken);

                // A null detection result is treated as an empty list, which makes every platform
                // and the None item visible.
                var detected = ScriptTemplateEditor.DetectDevelopmentPlatforms(localRepo)?.ToList() ?? new List<ApplicationDevelopmentPlatform>();

                // Resets OnboardingComplete, stores the platform, saves, clears the cache and
                // moves on to the Docker question.
                void SetPlatform(ApplicationDevelopmentPlatform value)
                {
                    application.ApplicationConfiguration.OnboardingComplete = false;
                    application.ApplicationConfiguration.DevelopmentPlatform = value;
                    DB.Applications_EditApplication(
                        application.Application_Id,
                        application.Application_Name,
                        application.Application_Description,
                        application.ApplicationGroup_Id,
                        configuration_Xml: application.ApplicationConfiguration.SerializeToPersistedObjectXml()
                    );
                    ApplicationCache.Invalidate();

                    this.Context.Response.Redirect(SelectDeployToDockerPage.BuildUrl(this.ApplicationId, this.SecureResourceId));
                }

                IEnumerable<PickListItem2> Items()
                {
                    // Each platform item shows when ShowAll is set, when nothing was detected, or
                    // when detection found that platform. For example, detecting only Npm shows
                    // just the npm item until Show all is used.
                    if (ShowAll || detected.Count == 0 || detected.IndexOf(ApplicationDevelopmentPlatform.DotNet) != -1)
                        yield return new PickListItem2(
                            ".NET Application",
                            $"Build an ASP.NET, NuGet or other .NET App.",
                            () => SetPlatform(ApplicationDevelopmentPlatform.DotNet)
                        );
                    if (ShowAll || detected.Count == 0 || detected.IndexOf(ApplicationDevelopmentPlatform.DotNetNpm) != -1)
                        yield return new PickListItem2(
                            ".NET Application with npm",
                            $"Build an ASP.NET with an npm front-end.",
                            () => SetPlatform(ApplicationDevelopmentPlatform.DotNetNpm)
                        );
                    if (ShowAll || detected.Count == 0 || detected.IndexOf(ApplicationDevelopmentPlatform.Java) != -1)
                        yield return new PickListItem2(
                            "Java Application",
                            $"Build an Java application using Maven, Gradle, etc.",
                            () => SetPlatform(ApplicationDevelopmentPlatform.Java)
                        );
                    if (ShowAll || detected.Count == 0 || detected.IndexOf(ApplicationDevelopmentPlatform.JavaNpm) != -1)
                        yield return new PickListItem2(
                            "Java Application with npm",
                            $"Build an Java application using Maven, Gradle, etc. with an npm front-end.",
                            () => SetPlatform(ApplicationDevelopmentPlatform.JavaNpm)
                        );
                    if (ShowAll || detected.Count == 0 || detected.IndexOf(ApplicationDevelopmentPlatform.Python) != -1)
                        yield return new PickListItem2(
                            "Python Application",
                            $"Build an Python App or PyPI Package.",
                            () => SetPlatform(ApplicationDevelopmentPlatform.Python)
                        );
                    if (ShowAll || detected.Count == 0 || detected.IndexOf(ApplicationDevelopmentPlatform.PythonNpm) != -1)
                        yield return new PickListItem2(
                            "Python Application with npm",
                            $"Build an Python App with an npm front-end.",
                            () => SetPlatform(ApplicationDevelopmentPlatform.PythonNpm)
                        );
                    if (ShowAll || detected.Count == 0 || detected.IndexOf(ApplicationDevelopmentPlatform.Npm) != -1)
                        yield return new PickListItem2(
                            "npm Application",
                            $"Build an npm App or Package using NodeJS.",
                            () => SetPlatform(ApplicationDevelopmentPlatform.Npm)
                        );

                    // The None item appears only with ShowAll or with no detection, and it
                    // finishes the wizard without saving a platform.
                    if (ShowAll || detected.Count == 0)
                        yield return new PickListItem2(
                            "None (No Setup Guidance Needed)",
                            $"You'll be on your own to create scripts, pipelines, builds, etc.",
                            () =>
                            {
                                DB.Applications_ReactivateApplication(this.ApplicationId);
                                ApplicationCache.Invalidate();
                                this.CloseModalWindow(ApplicationOverviewPage.BuildUrl(this.ApplicationId.Id));
                            }
                        );
                }

                string prompt;
                // The prompt has three forms: with no detection it asks how to build, and one or
                // several detected platforms get singular or plural wording that points to Show
                // all.
                if (detected.Count == 0)
                    prompt = "How will you Build your application? ";
                else
                    prompt = $"We detected that your application fits {(detected.Count == 1 ? "the development platform below. Select that, " : "one of the development platforms below. Select one, ")}" +
                        $"or click \"Show all...\" to see all development platforms. ";

                // The Show all button is hidden when the full list is already shown or nothing was
                // detected, since in both cases the list is already complete.
                MainContent.Add(
                    new CuteInfoBox("Your Application has been Created!", prompt + "This choice will only impact the setup guidance and recommended selections when creating scripts, pipelines, etc.", "congrats.svg"),
                    new PickList2(Items()),
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(
                            new ButtonLink(BuildUrl(true), "Show all..") { Color = ButtonColor.Light, Solid = false, Visible = !ShowAll && detected.Count > 0 }
                        )
                    )
                );
            }
        }
    }
}
