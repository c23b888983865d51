/*
 * Builds the chain of modal pages that connect an application to an issue-tracker project. The
 * entry page first offers reusable connections: Git connections whose credentials also serve an
 * issue tracker, and stored issue-tracker credentials. If there are none, or the user asks for a
 * new one, it shows a grid of installed tracker services that links to the credential editor. The
 * credential editor saves a credential and then either closes or forwards to the project picker,
 * which fills its lists from per-credential caches and stores the chosen project as a secure
 * resource with type code "I". From there the user goes through field selection (only when the
 * project exposes a version field), then a polling page that fetches recent versions, then the
 * release mapping page, which writes the mapping expression back into the same resource. Each page
 * reloads its state from the database by the IDs passed in its query string.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Caching;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.IssueTracking;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.IssueTrackers;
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

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.IssueTracker;

/// <summary>
/// Entry page of the flow. It renders either a pick list of reusable connections or the service
/// chooser, depending on SelectService and on whether anything reusable exists.
/// </summary>
[ModalPage(MinimumHeight = 500)]
[CanonicalUrl("/connections/issues/select-connection")]
[SecuredTaskRequired(BuildMasterSecuredTask.Issues_ManageIssues)]
internal sealed class NewIssueTrackerConnectionPage : BuildMasterSimplePage, ISecuredByApplication
{
    /// <summary>
    /// Scopes every lookup on this page (secure resources, Git connections and credentials) to one
    /// application.
    /// </summary>
    [IdQueryStringArgument]
    public ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// When true, the page skips the reusable-connection list and shows the service chooser
    /// directly. The page's own "Create New Connection..." button sets it.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool SelectService { get; set; } = false;

    /// <summary>
    /// The public URL leaves SelectService out, so it defaults to false and the page first tries to
    /// offer existing connections.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId) => BuildUrlBase<NewIssueTrackerConnectionPage>(Arg("ApplicationId", applicationId));
    /// <summary>
    /// Used only by this page's button, which reloads the page with SelectService=true to switch to
    /// the service chooser.
    /// </summary>
    private string BuildUrl(bool selectService) => BuildUrlBase<NewIssueTrackerConnectionPage>(Arg("ApplicationId", this.ApplicationId), Arg("SelectService", selectService));

    /// <summary>
    /// The pick list is filled from two sources in order: Git connections, then stored credentials.
    /// The chooser is shown instead when both sources add nothing.
    /// </summary>
    protected override void CreateChildControls()
    {
        // The early return keeps the chooser from being rendered beside the reusable-connection
        // list.
        if (this.SelectService)
        {
            this.CreateSelectIssueServiceControls();
            return;
        }

        PickList2 pickList = new();

        // Collects the names of the application's secure resources with type code "I", compared
        // case-insensitively. A Git connection whose resource name is already in this set is not
        // offered again; for example, an existing resource "MyRepo" hides a Git connection
        // resource named "myrepo".
        var existingSecureResourceConnections = DB.SecureResources_GetSecureResources(this.ApplicationId).Where(i => i.ResourceType_Code == "I").Select(i => i.SecureResource_Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Holds the credential IDs already offered through Git connections. The credential loop
        // below uses it to relabel those same credentials as "Other ... at ..." so the two entries
        // can be told apart.
        var existingIssueTrackerCredentialIds = new HashSet<int>();
        foreach (var gitConnection in GitConnection.GetConnections(this.ApplicationId))
        {
            // Skips a connection when it has no credential info (the null-conditional yields null,
            // which fails the pattern), when its credential does not implement
            // IIssueTrackerServiceCredentials, or when it is already connected as an issue
            // resource.
            if (gitConnection.CredentialInfo?.SecureCredentials is not IIssueTrackerServiceCredentials issueTracker || existingSecureResourceConnections.Contains(gitConnection.ResourceInfo.SecureResource_Name))
                continue;
            // Maps the credential's runtime type to a tracker service. A null result means no
            // installed service claims that credential type, so the connection is skipped.
            var issueTrackerService = IssuesUtil.GetServiceFromType(issueTracker.GetType());
            if (issueTrackerService == null)
                continue;
            var repository = gitConnection.Repository;
            // Only GitServiceRepository exposes the namespace and repository name that the project
            // needs.
            if (repository is not GitServiceRepository gitServiceRepo)
                continue;

            // The item runs its callback when chosen. The callback builds the service's project
            // object from the Git repository's namespace and name, stores it, and redirects to the
            // next step of the flow.
            pickList.Controls.Add(new PickListItem2("Issues in " + gitConnection.ConnectionName, "You already have a connection to this " + issueTrackerService.ProjectDisplayName + " for a Git source code.", IssuesUtil.GetIconUrl(issueTrackerService), () => {
                // ProjectType is created through its parameterless constructor. The cast throws if
                // that type is not an IssueTrackerProject.
                var project = (IssueTrackerProject)Activator.CreateInstance(issueTrackerService.ProjectType)!;
                project.Namespace = gitServiceRepo.Namespace;
                project.ProjectName = gitServiceRepo.RepositoryName;

                var projectId = (project.Namespace + "/" + project.ProjectName).TrimStart('/');
                // Stores the serialized project as a type "I" secure resource named after the Git
                // connection's resource and bound to the Git credential by qualified name, so no
                // new credential is created. Calling .Value throws if the call returns no ID.
                var secureResourceId = DB.SecureResources_CreateOrUpdateSecureResource(gitConnection.ResourceInfo.SecureResource_Name, null, this.ApplicationId, "I", Persistence.SerializeToPersistedObjectXml(project), gitConnection.CredentialInfo.QualifiedName).Value;
                // Projects that implement IVersionFieldProvider first go to field selection. All
                // other projects go straight to the polling query page.
                if (project is IVersionFieldProvider)
                    Context.Response.Redirect(SelectVersionFieldPage.BuildUrl(secureResourceId));
                else
                    Context.Response.Redirect(QueryMilestonesStatusPage.BuildUrl(secureResourceId));
            }));
            // Records the credential so the credential loop below can label its entry as "Other
            // ...".
            existingIssueTrackerCredentialIds.Add(gitConnection.CredentialInfo.Credential_Id);
        }

        // Resolves the credentials visible to this application and deserializes each configuration
        // as a plain object before casting. A configuration that fails to deserialize becomes null
        // instead of failing the whole page.
        var connections = SDK.GetCredentials(new CredentialResolutionContext(this.ApplicationId)).Select(c => {
            IIssueTrackerServiceCredentials? credential;
            try
            {
                credential = Persistence.DeserializeFromPersistedObjectXml<object>(c.Configuration, true) as IIssueTrackerServiceCredentials;
            }
            catch
            {
                credential = null;
            }
            // Pairs each credential's raw info with its parsed credential and matching service.
            // The Where clause drops entries where either is null, which is what makes the
            // null-forgiving operators below hold.
            return new { CredInfo = c, Cred = credential, Service = credential == null ? null : IssuesUtil.GetServiceFromType(credential.GetType()) };
        }).Where(c => c.Cred != null && c.Service != null).ToList();

        foreach (var cred in connections)
        {
            // The label starts as the service name. A suffix is added only when it helps tell
            // credentials apart or shows where they point.
            var name = cred.Service!.ServiceName;

            if (!string.IsNullOrEmpty(cred.Cred!.ServiceUrl) && Uri.TryCreate(cred.Cred.ServiceUrl, UriKind.Absolute, out var uri))
            {
                // A valid absolute ServiceUrl adds its host to the label. Example: two credentials
                // "A" and "B" for the same service, where A's URL host is H, label A as "Service
                // (A - H)". A single credential with host H is labelled "Service (H)".
                name = connections.Count(c => c.Service!.ServiceName == cred.Service.ServiceName) > 1 ? $"{name} ({cred.CredInfo.Name} - {uri.Host})" : name + " (" + uri.Host + ")";
            }
            else if (connections.Count(c => c.Service!.ServiceName == cred.Service.ServiceName) > 1)
            {
                // Without a usable URL, the credential name is added only when the service name
                // repeats. For example, the duplicate "A" becomes "Service (A)", while a single
                // credential keeps the bare service name.
                name = name + " (" + cred.CredInfo.Name + ")";
            }

            // The same credential was already offered through a Git connection above, so this
            // entry is worded as a different project on that service.
            if (existingIssueTrackerCredentialIds.Contains(cred.CredInfo.Id))
            {
                name = "Other " + cred.Service.ProjectDisplayName + " at " + name;
            }

            // Unlike the Git items, this item is a plain link. It leads to the project picker for
            // this credential and application.
            pickList.Controls.Add(new PickListItem2(CreateIssueTrackerProjectPage.BuildUrl(cred.CredInfo.Id, this.ApplicationId), name, $"Connect with {cred.Cred.GetCredentialDescription()}", IssuesUtil.GetIconUrl(cred.Service)));
        }

        // With no reusable Git connection and no usable credential, the service chooser is shown
        // instead of an empty list.
        if (pickList.Controls.Count == 0)
        {
            this.CreateSelectIssueServiceControls();
            return;
        }

        // The left-aligned button reloads this page with SelectService=true to switch to the
        // service chooser.
        this.MainContent.Add(
            new CuteInfoBox("Select a Issue Tracker Connection", "You've already connected to a Issue Tracker, and you can use the account credentials you've already entered.", "issues-hold.svg"),
            pickList,
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(new ButtonLink(this.BuildUrl(true), "Create New Connection...") { Solid = false, Color = ButtonColor.Default }),
                new CloseModalButtonLink()
            )
        );
    }
    /// <summary>
    /// Shows one tile per installed tracker service, or an authorization notice when the user
    /// cannot create credentials.
    /// </summary>
    private void CreateSelectIssueServiceControls()
    {
        // Creating a new connection creates a credential, so Credentials_ManageCredentials is needed on top
        // of the page's Issues_ManageIssues.
        var issueTrackersPriv = BuildMasterSecuredTask.Credentials_ManageCredentials;

        // This check runs on every call, because both entry paths (SelectService and an empty pick
        // list) end up here.
        if (!WebUserContext.CanPerformTask(issueTrackersPriv, applicationId: this.ApplicationId))
        {
            this.MainContent.Add(
                CuteInfoBox.Unauthorized(issueTrackersPriv, applicationId: this.ApplicationId),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );

            return;
        }

        // Services are listed in the order the extensions manager returns them. That order decides
        // which column each tile lands in.
        var trackers = ExtensionsManager.GetIssueTrackerServices().ToList();

        // Even with no services, the code goes on to render two empty columns and the buttons
        // below the warning.
        if (trackers.Count == 0)
        {
            this.MainContent.Add(
                new CuteInfoBox("No Issue Tracker Components Found :(", "This likely means that there was an error loading extensions. Please check for issues under Admin > Extensions.", "shrug.svg")
            );
        }
        else
        {
            this.MainContent.Add(
                new CuteInfoBox("Let's Connect to an Issue Tracker", "After connecting to a Issue Tracker service like Jira, AzureDevOps, GitHub, or YouTrack, BuildMaster will automatically pull issues associated with your application so that you can quickly see release notes, or prevent deployment if there are open issues. You can also update issue statues after deployment.", "issues-services.svg")
            );
        }

        // Tiles alternate between the two columns: indexes 0, 2, 4 go left and 1, 3 go right, so
        // five services give three tiles on the left and two on the right.
        var col1 = new PickList2();
        var col2 = new PickList2();

        for (int i = 0; i < trackers.Count; i++)
        {
            var col = i % 2 == 0 ? col1 : col2;

            // The link carries the service's runtime type. The credential editor instantiates that
            // type, and only after checking that it is an IssueTrackerService.
            col.Controls.Add(new PickListItem2
            {
                Heading = trackers[i].ServiceName,
                Href = EditIssueTrackerCredentialsPage.BuildUrl(trackers[i].GetType(), this.ApplicationId),
                IconUrl = IssuesUtil.GetIconUrl(trackers[i])
            });
        }

        // The "Edit connections..." link uses target "_top", which loads the credential list in
        // the top-level window rather than inside the modal frame.
        this.MainContent.Add(
            new TwoColumnContainer(col1, col2),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(
                        Pages.Credentials.ListSecureCredentialsPage.BuildUrl(this.ApplicationId),
                        "Edit connections..."
                    )
                    {
                        Target = "_top",
                        Color = ButtonColor.Gray,
                        Solid = false
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Credential editor with two modes. Given a CredentialId, it edits that stored credential.
    /// Otherwise it creates a new credential of the service type named by ServiceInfoType.
    /// </summary>
    [ModalPage(MinimumWidth = 600, MinimumHeight = 500)]
    [CanonicalUrl("/connections/issues/edit-credentials")]
    internal sealed class EditIssueTrackerCredentialsPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Present only in edit mode. Its presence decides the mode.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? CredentialId { get; set; }

        /// <summary>
        /// Create mode uses it to scope the new credential and to choose between the intro box and
        /// the plain title. In edit mode it also serves as the fallback when the stored credential
        /// has no application.
        /// </summary>
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// Required in create mode. It must be assignable to IssueTrackerService or the page
        /// throws.
        /// </summary>
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type? ServiceInfoType { get; set; }

        /// <summary>
        /// URL for create mode, used by the service chooser tiles.
        /// </summary>
        public static string BuildUrl(Type serviceInfoType, ApplicationId applicationId) => BuildUrlBase<EditIssueTrackerCredentialsPage>(Arg("ServiceInfoType", serviceInfoType), Arg("ApplicationId", applicationId));
        /// <summary>
        /// URL for edit mode. It carries no ApplicationId, so the stored credential's own
        /// application is used.
        /// </summary>
        public static string BuildUrl(int credentialId) => BuildUrlBase<EditIssueTrackerCredentialsPage>(Arg("CredentialId", credentialId));

        /// <summary>
        /// Builds the form controls first, then adds them to the page with the layout and buttons
        /// that fit the current mode.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Loads every other credential once for the duplicate-name check. In create mode
            // CredentialId is null, and comparing an int with null is always unequal, so every
            // credential is kept.
            var allOtherCredentials = DB.Credentials_GetCredentials().Where(c => c.Credential_Id != this.CredentialId).ToList();

            Credentials_Extended? credentialInfo;
            IssueTrackerService serviceInfo;

            // Edit mode: the credential must exist, and privileges are checked against its own
            // application and environment.
            if (this.CredentialId is int secCredId)
            {
                credentialInfo = DB.Credentials_GetCredential(this.CredentialId) ?? throw new ArgumentException($"Credential not found (ID={this.CredentialId}).");
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: credentialInfo.Application_Id, environmentId: credentialInfo.Environment_Id);

                // The stored configuration must deserialize to IIssueTrackerServiceCredentials.
                // Its runtime type selects the service.
                var credentialConfigObj = Persistence.DeserializeFromPersistedObjectXml<IIssueTrackerServiceCredentials>(credentialInfo.Configuration_Xml, true);

                serviceInfo = IssuesUtil.GetServiceFromType(credentialConfigObj.GetType()) ?? throw new InvalidOperationException("Unexpected error: type is not IssueTrackerService");
                this.Title = "Edit " + credentialInfo.Credential_Name + " Credentials";
            }
            else if (this.ServiceInfoType == null)
            {
                // Neither a credential nor a service type was supplied, so the page has nothing to
                // edit.
                throw new ArgumentNullException(nameof(ServiceInfoType));
            }
            else
            {
                // Create mode checks credential-management privilege against the page's
                // application.
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: this.ApplicationId);

                credentialInfo = null;
                // The type is checked for assignability before Activator runs, so a query string
                // naming any other type throws instead of being constructed.
                serviceInfo = typeof(IssueTrackerService).IsAssignableFrom(this.ServiceInfoType) ? (IssueTrackerService)Activator.CreateInstance(this.ServiceInfoType)! : throw new InvalidOperationException("Unexpected error: type is not IssueTrackerService");
                // Without an application, only the title changes. Within an application, an intro
                // box is shown instead.
                if (this.ApplicationId == null)
                {
                    this.Title = "Create " + serviceInfo.ServiceName + " Credentials";
                }
                else
                {
                    this.MainContent.Add(
                        new CuteInfoBox("Let's connect to " + serviceInfo.ServiceName, "This connection will be shared across all of your applications by default, so you'll only need to enter your credentials once. Note that your " + serviceInfo.PasswordDisplayName + " will be securely stored.", "create-connection.svg", new P("If you're not sure where to find your ", serviceInfo.ServiceName, " credentials, check out our ", PrivobexDocsLink.IssueServices(serviceInfo.ServiceName, "Issue Tracker Services Documentation"), "."))
                    );
                }
            }

            // In edit mode, each prefilled control deserializes the stored XML again. In create
            // mode, every field starts empty.
            var txtUsername = new AhTextInput
            {
                Required = true,
                Value = credentialInfo == null ? null : Persistence.DeserializeFromPersistedObjectXml<IIssueTrackerServiceCredentials>(credentialInfo.Configuration_Xml, true).UserName
            };
            // The password is required only for a new credential. When editing, the field is
            // filled from the stored credential and shows the "unchanged" placeholder.
            var txtPassword = new AhPasswordInput
            {
                Required = credentialInfo == null,
                Placeholder = credentialInfo == null ? "" : "unchanged",
                Password = credentialInfo == null ? null : Persistence.DeserializeFromPersistedObjectXml<IIssueTrackerServiceCredentials>(credentialInfo.Configuration_Xml, true).Password
            };

            // The API URL is required only when the service has no default URL. The placeholder
            // comes from the service.
            var txtApiUrl = new AhTextInput
            {
                Required = !serviceInfo.HasDefaultApiUrl,
                Placeholder = serviceInfo.ApiUrlPlaceholderText,
                Value = credentialInfo == null ? null : Persistence.DeserializeFromPersistedObjectXml<IIssueTrackerServiceCredentials>(credentialInfo.Configuration_Xml, true).ServiceUrl
            };

            // The placeholder is the service name. SaveSecureCredential falls back to it when the
            // name field is left blank.
            var txtCredentialName = new AhTextInput
            {
                Placeholder = serviceInfo.ServiceName ?? "",
                Value = credentialInfo?.Credential_Name
            };

            // The blank option means "all environments". Only environments where the user can
            // manage credentials for the relevant application are listed.
            var ddlEnvironment = new Select(new Option("(allow in all environments)", string.Empty));
            ddlEnvironment.Items.AddRange(
                from e in DB.Environments_GetEnvironments()
                where UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: credentialInfo?.Application_Id ?? this.ApplicationId, environmentId: e.Environment_Id)
                select new Option(e.Environment_Name, e.Environment_Id.ToString())
            );
            // Edit mode preselects the stored environment. Create mode leaves the blank option
            // selected.
            if (credentialInfo?.Environment_Id != null)
                ddlEnvironment.SelectedValue = credentialInfo.Environment_Id.ToString();

            // A null indicator, or no stored credential at all, leaves the checkbox cleared.
            var chkAllowFunctionAccess = new AhCheckboxInput
            {
                Checked = (bool)(credentialInfo?.AllowFunctionAccess_Indicator ?? false),
                LabelText = "Allow encrypted properties to be accessed in OtterScript using the $CredentialProperty() function"
            };

            // Checked when the credential has no application. A new credential has no stored info,
            // so it is always created as shared unless the user clears the box.
            var chkShared = new AhCheckboxInput("Shared credentials (create as global)")
            {
                Checked = credentialInfo?.Application_Id == null
            };

            // The username validator runs even when the field is empty. It builds credentials from
            // all current field values and calls ValidateAsync, so it checks the whole connection,
            // not just the username.
            txtUsername.ServerValidateIfNullOrEmpty = true;
            txtUsername.ServerValidateAsync = async (val) => {
                var connectionConfig = CreateSecureCredentials();
                return await connectionConfig.ValidateAsync(Context.CancellationToken);
            };

            // Warns when editing a global credential, because changing it affects every consumer.
            if (credentialInfo != null && credentialInfo.Application_Id == null)
            {
                this.MainContent.Add(InfoBox.Warning("This is a shared (global) credential; updating will impact all repositories that use this."));
            }

            // When a URL must be entered, the field goes first under General. Otherwise it is
            // added after the password under Advanced.
            if (!serviceInfo.HasDefaultApiUrl)
            {
                this.MainContent.Add(
                    new SlimFormField(serviceInfo.ApiUrlDisplayName + ":", txtApiUrl) { Category = "General" }
                );
            }

            this.MainContent.Add(
                new SlimFormField(serviceInfo.UsernameDisplayName + ":", txtUsername) { Category = "General" },
                new SlimFormField(serviceInfo.PasswordDisplayName + ":", txtPassword) { Category = "General" }
            );

            if (serviceInfo.HasDefaultApiUrl)
            {
                this.MainContent.Add(
                    new SlimFormField(serviceInfo.ApiUrlDisplayName + ":", txtApiUrl) { Category = "Advanced" }
                );
            }

            // The category is decided at render time. If the effective name already clashes, the
            // field moves to General so the user sees the conflict; otherwise it stays under
            // Advanced. The validator rejects duplicates on postback.
            this.MainContent.Add(
                new SlimFormField("Credential name:", txtCredentialName, new SimpleServerValidator(() => {
                    return !IsCredentialNameDuplicate() ? (ValidationResults)true : new ValidationResults(false, "A credential with this name already exists");
                }) { Solid = false }) { Category = IsCredentialNameDuplicate() ? "General" : "Advanced" },
                new SlimFormField("Restrict to environment:", ddlEnvironment) { Category = "Advanced" },
                new SlimFormField("Options:", new Div(chkShared), new Div(chkAllowFunctionAccess)) { Category = "Advanced" },
                this.CredentialId == null && this.ApplicationId != null
                    ? new ActionButtonContainer(
                        new CloseNewApplicationModalButtonLink(this.ApplicationId, "Cancel", null),
                        new PostBackButtonLink("Select " + serviceInfo.ServiceName + " " + serviceInfo.ProjectDisplayName + " »", () => {
                            // Create mode inside an application saves the credential and continues
                            // straight to the project picker with the new ID. Edit mode, or
                            // creating without an application, only saves and closes.
                            this.Context.Response.Redirect(CreateIssueTrackerProjectPage.BuildUrl(SaveSecureCredential(), this.ApplicationId));
                        })
                    )
                    : new ActionButtonContainer(
                        new PostBackButtonLink("Save Changes", () => {
                            // Passing true to CloseModalWindow runs after the save has completed.
                            SaveSecureCredential();
                            this.CloseModalWindow(true);
                        }),
                        new CloseModalButtonLink()
                    )
            );

            // Resolves the effective name as the argument, else the field value, else the service
            // name. For example, an empty field for service "S" checks "S". A shared credential is
            // compared only against global credentials, and an unshared one only against
            // credentials of the same application, ignoring case.
            bool IsCredentialNameDuplicate(string? val = null)
            {
                var name = AH.CoalesceString(val, txtCredentialName.Value, serviceInfo.ServiceName);

                return allOtherCredentials.Any(c => c.Credential_Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                    && ((chkShared.Checked && c.Application_Id == null) || (!chkShared.Checked && c.Application_Id == (credentialInfo?.Application_Id ?? this.ApplicationId))));
            }

            // CredentialId is passed through, so edit mode updates the existing row and create
            // mode inserts a new one. A shared credential gets no application; otherwise the
            // stored credential's application is used, falling back to the page's. A missing ID
            // becomes 0.
            int SaveSecureCredential()
            {
                return DB.Credentials_CreateOrUpdateCredential(
                    AH.CoalesceString(txtCredentialName.Value, txtCredentialName.Placeholder),
                    AH.ParseInt(ddlEnvironment.SelectedValue),
                    chkShared.Checked ? null : credentialInfo?.Application_Id ?? this.ApplicationId,
                    null,
                    Persistence.SerializeToPersistedObjectXml(CreateSecureCredentials()),
                    chkAllowFunctionAccess.Checked,
                    this.CredentialId
                ).GetValueOrDefault();
            }

            // Edit mode starts from the stored object, so properties other than the three below
            // keep their saved values. Create mode instantiates the service's CredentialType. The
            // username validator and the save both call this.
            IIssueTrackerServiceCredentials CreateSecureCredentials()
            {
                var creds = credentialInfo != null
                    ? Persistence.DeserializeFromPersistedObjectXml<IIssueTrackerServiceCredentials>(credentialInfo.Configuration_Xml, true)
                    : Activator.CreateInstance(serviceInfo.CredentialType) as IIssueTrackerServiceCredentials ?? throw new InvalidOperationException("Unexpected CredentialType" + serviceInfo.CredentialType.FullName);

                creds.UserName = txtUsername.Value;
                creds.Password = txtPassword.Password;
                creds.ServiceUrl = txtApiUrl.Value;
                return creds;
            }
        }

        /// <summary>
        /// Left empty. This page checks privileges inside CreateChildControls, once it knows the
        /// credential's own scope.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }

    /// <summary>
    /// Lets the user choose how releases map to tracker versions. It saves the choice into the
    /// project stored in the secure resource, then closes to the issue list.
    /// </summary>
    [ModalPage(MinimumWidth = 640, MinimumHeight = 400)]
    [CanonicalUrl("/connections/issues/configure-mapping")]
    internal sealed class ConfigureReleaseMappingPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int SecureResourceId { get; set; }

        /// <summary>
        /// Despite the name, the values are separated by backticks, matching BuildUrl.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string? RecentVersionsCsv { get; set; }

        /// <summary>
        /// Joins the version strings with '`'. The receiving page splits on the same character.
        /// </summary>
        public static string BuildUrl(int secureResourceId, IEnumerable<string> versions) => BuildUrlBase<ConfigureReleaseMappingPage>(Arg("SecureResourceId", secureResourceId), Arg("RecentVersionsCsv", string.Join('`', versions)));

        protected override void CreateChildControls()
        {
            // Loads the resource and requires its deserialized value to be an IssueTrackerProject.
            var projectInfo = DB.SecureResources_GetSecureResource(this.SecureResourceId) ?? throw new ArgumentException($"Issue Tracker (ID={this.SecureResourceId}) not found", nameof(this.SecureResourceId));
            if (projectInfo.Resource is not IssueTrackerProject project)
                throw new ArgumentException($"Issue Tracker \"{projectInfo.SecureResource_Name}\" is not a {nameof(IssueTrackerProject)}.", nameof(this.SecureResourceId));

            var service = IssuesUtil.GetService(project);

            // Active releases feed the example text shown in the dropdown options.
            var releases = DB.Releases_GetReleases(projectInfo.Application_Id, "Active");

            // The privilege check runs against the resource's application, found through the
            // application cache.
            var app = ApplicationCache.GetApplication(projectInfo.Application_Id!) ?? throw new InvalidOperationException($"Application ID={projectInfo.Application_Id} not found");
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Issues_ManageIssues, applicationId: app.Application_Id);

            // Shows the project's chosen field if it has one, otherwise the service default.
            var versionFieldName = (project as IVersionFieldProvider)?.VersionFieldName ?? service.DefaultVersionFieldName;

            string? defaultAppendage = null;
            string? nameAppendage = null;
            // Uses the first three releases. For example, releases numbered 1.0, 1.1 and 1.2 give
            // " (1.0, 1.1, 1.2, etc.)". If their names produce the identical text, the name option
            // is marked " (unused)" so the same examples do not appear twice.
            if (releases.Count > 0)
            {
                defaultAppendage = " (" + string.Join(", ", releases.Take(3).Select(r => r.Release_Number)) + ", etc.)";
                nameAppendage = " (" + string.Join(", ", releases.Take(3).Select(r => r.Release_Name)) + ", etc.)";
                if (defaultAppendage == nameAppendage)
                {
                    nameAppendage = " (unused)";
                }

            }

            // The value "..." marks the custom-expression choice. Both the validator and the save
            // test for it.
            var ddlMappingExpression = new Select(
                new Option("$ReleaseNumber" + defaultAppendage, "$ReleaseNumber"),
                new Option("$ReleaseName" + nameAppendage, "$ReleaseName"),
                new Option("User another variable expression...", "...")
            );

            // A custom expression is validated only when "..." is selected, and then it must be
            // non-empty and contain '$'. For example, "v$ReleaseNumber" passes and "v1" fails.
            var txtVariableExpression = new AhTextInput
            {
                Placeholder = $"e.g. v$ReleaseNumber",
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = (val) => {
                    return ddlMappingExpression.SelectedValue != "..."
                        ? (ValidationResults)true
                        : string.IsNullOrEmpty(val) ? new ValidationResults(false, "Required") : val.Contains('$') ? (ValidationResults)true : new ValidationResults(false, "Value must contain a variable expression (e.g. $ReleaseNumber)");
                }
            };


            // The page adds a suggestion sentence to this box below, when recent versions were
            // passed in.
            var ctlInfoBox = new CuteInfoBox(
                "Configure Release Mapping for " + service.ServiceName,
                new SimplePageControl(
                    new P(
                        $"To pull issues from {service.ServiceName}, you'll need to map BuildMaster's Releases to {service.ServiceName} {service.VersionDisplayName}s. " +
                        $"The easiest (and recommended) way to do this is to make sure the {service.ServiceName} Issue's " +
                        $"\"{versionFieldName}\" field and the BuildMaster Release's Number or Release Name are the same."
                    )
                ),
                "issues-map-releases-2.svg"
            );
            // If every recent version is made only of digits and dots, $ReleaseNumber is
            // suggested; otherwise $ReleaseName is. For example, "1.2" and "1.3" suggest
            // $ReleaseNumber, while "Sprint 4" suggests $ReleaseName. An empty element between two
            // backticks fails the pattern, because '+' needs at least one character.
            if (!string.IsNullOrEmpty(this.RecentVersionsCsv))
            {
                var recentVersions = this.RecentVersionsCsv.Split('`');
                var isNum = recentVersions.All(v => Regex.IsMatch(v, @"^[0-9.]+$"));
                if (isNum)
                {
                    ctlInfoBox.Controls.Add($"Based on the recent {service.ServiceName} {service.VersionDisplayName}s ({string.Join(", ", recentVersions)}), it looks like $ReleaseNumber might be a good fit. ");
                    ddlMappingExpression.SelectedValue = "$ReleaseNumber";
                }
                else
                {
                    ctlInfoBox.Controls.Add($"Based on the {service.ServiceName} {service.VersionDisplayName}s  ({string.Join(", ", recentVersions)}), it looks like $ReleaseName might be a good fit. ");
                    ddlMappingExpression.SelectedValue = "$ReleaseName";
                }
            }


            // The custom-expression field is shown only while the dropdown value is "...".
            this.MainContent.Add(
                ctlInfoBox,
                new SlimFormField(service.ServiceName + " field:", versionFieldName),
                new SlimFormField("Mapping value:", ddlMappingExpression),
                new Hideable(
                    new SlimFormField("Custom expression:", txtVariableExpression)
                )
                {
                    Hideable.ShowIf(ddlMappingExpression, "...")
                },
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(EditIssueTrackerProjectPage.BuildUrl(this.SecureResourceId), "Use advanced mapping...") {
                            Color = ButtonColor.Secondary,
                            Solid = false,
                        }
                    ),
                    new PostBackButtonLink("Save & View Issues »", () => {
                        // Saves the custom text or the dropdown value as the expression. The
                        // resource is rewritten under its own ID, name, description and
                        // credential, so only the project's serialized content changes.
                        project.SimpleVersionMappingExpression = ddlMappingExpression.SelectedValue == "..." ? txtVariableExpression.Value : ddlMappingExpression.SelectedValue;
                        DB.SecureResources_CreateOrUpdateSecureResource(projectInfo.SecureResource_Name, projectInfo.SecureResource_Description, projectInfo.Application_Id, projectInfo.ResourceType_Code, Persistence.SerializeToPersistedObjectXml(project), projectInfo.Credential_Name, projectInfo.SecureResource_Id);
                        this.CloseModalWindow(Issues.ListIssuesPage.BuildUrl((Privobex.BuildMaster.ApplicationId)projectInfo.Application_Id));
                    }),
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Left empty. The privilege check runs in CreateChildControls after the resource's
        /// application is known.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }

    /// <summary>
    /// Lets the user pick a namespace and project for a stored credential. It then stores the
    /// project as a type "I" secure resource and forwards to the next step.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/connections/issues/new-project")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Issues_ManageIssues)]
    internal sealed class CreateIssueTrackerProjectPage : BuildMasterSimplePage, ISecuredByApplication
    {
        /// <summary>
        /// Set by both the entry page and the credential editor.
        /// </summary>
        [QueryStringArgument]
        public int SecureCredentialId { get; set; }

        [IdQueryStringArgument]
        public ApplicationId ApplicationId { get; set; }
        public static string BuildUrl(int secureCredentialId, ApplicationId applicationId) => BuildUrlBase<CreateIssueTrackerProjectPage>(Arg("SecureCredentialId", secureCredentialId), Arg("ApplicationId", applicationId));

        /// <summary>
        /// Builds the page asynchronously because listing namespaces calls the tracker service.
        /// </summary>
        protected override async Task CreateChildControlsAsync()
        {
            // A credential bound to another application is rejected. A global credential, with no
            // application, is accepted.
            var credentialInfo = DB.Credentials_GetCredential(this.SecureCredentialId) ?? throw new ArgumentException(nameof(this.SecureCredentialId));
            if (credentialInfo.Application_Id != null && credentialInfo.Application_Id != this.ApplicationId)
                throw new ArgumentException(nameof(this.SecureCredentialId));
            var credentials = Persistence.DeserializeFromPersistedObjectXml<object>(credentialInfo.Configuration_Xml, true) as IIssueTrackerServiceCredentials ?? throw new InvalidOperationException();
            var serviceInfo = IssuesUtil.GetServiceFromType(credentials.GetType()) ?? throw new InvalidOperationException("Unknown ServiceType");

            string[] namespaceNames;
            // Services that report no NamespaceDisplayName skip the namespace lookup and its error
            // handling entirely.
            if (serviceInfo.NamespaceDisplayName == null)
            {
                namespaceNames = [];
            }
            else
            {
                try
                {
                    // Namespaces are cached per credential ID with a 30-second sliding expiration.
                    // Repeated renders and postbacks within that window reuse the list instead of
                    // querying the service again.
                    var cacheKey = this.SecureCredentialId.ToString();
                    if (!namespaceCache.Contains(cacheKey))
                    {
                        var key = cacheKey;
                        // Any exception here, from the service or from cancellation, is caught
                        // below and shown as a connection error.
                        var names = await serviceInfo.GetNamespacesAsync(credentials).ToArrayAsync(Context.CancellationToken);
                        namespaceCache.Add(key, names, new CacheItemPolicy
                        {
                            SlidingExpiration = TimeSpan.FromSeconds(30)
                        });
                    }

                    namespaceNames = (string[])namespaceCache[cacheKey]!;
                }
                catch (Exception ex)
                {
                    // The error shows the exception message. An "Edit Credentials" link is added
                    // only when the user can manage credentials in the credential's scope.
                    var errBox = InfoBox.Error(
                        new H2("Error Connecting to " + serviceInfo.ServiceName),
                        new P("The following error was reported while connecting: " + ex.Message),
                        new P("Errors connecting are usually related to incorrect API Urls, missing account permissions, or firewall/proxy errors.")
                    );

                    if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: credentialInfo.Application_Id))
                    {
                        errBox.Controls.Add(
                            new ActionButtonContainer(
                                new ButtonLink(EditIssueTrackerCredentialsPage.BuildUrl(this.SecureCredentialId), "Edit Credentials")
                            )
                        );
                    }

                    this.MainContent.Add(
                        errBox,
                        new ActionButtonContainer(
                            new CloseModalButtonLink()
                        )
                    );

                    return;
                }

                // A successful connection that returns no namespaces cannot go on, because a
                // namespace is required later.
                if (namespaceNames.Length == 0)
                {
                    var noNsBox = new CuteInfoBox("Connected to " + serviceInfo.ServiceName + ", but...", "No " + serviceInfo.NamespaceDisplayName + "s were returned when querying the service. This often means that the account specified lacks the required permission.", "shrug.svg")
                    {
                        BoxType = InfoBoxType.Warning
                    };

                    if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: credentialInfo.Application_Id))
                    {
                        noNsBox.Controls.Add(
                            new ActionButtonContainer(
                                new ButtonLink(EditIssueTrackerCredentialsPage.BuildUrl(this.SecureCredentialId), "Edit Credentials")
                            )
                        );
                    }

                    this.MainContent.Add(
                        noNsBox,
                        new ActionButtonContainer(
                            new CloseModalButtonLink()
                        )
                    );

                    return;
                }
            }


            this.MainContent.Add(
                new CuteInfoBox(
                    "Select a " + serviceInfo.ProjectDisplayName + " to Pull Issues from",
                    new SimplePageControl(
                        new P("BuildMaster successfully connected to " + serviceInfo.ServiceName + "!"),
                        new P("After selecting a " + serviceInfo.ProjectDisplayName + ", you'll configure how BuildMaster will pull issues into your application so that you see release notes, prevent deployment, update issue statuses, etc.")
                    ),
                    "run-issues.svg"
                )
            );

            // The first option is blank, so no namespace is selected until the user chooses one.
            // The project validator treats that as missing.
            var ddlNamespaces = new Select(new Option(), from n in namespaceNames
                                                         select new Option(n, n));
            // Validation runs in order: namespace present (when the service uses namespaces),
            // project present, project not already added, and finally the service's own check. The
            // duplicate check looks up "namespace/project" with any leading slash trimmed,
            // matching the name used when saving.
            var ddlProjects = new AhTextInput
            {
                GetAutoCompleteValues = SearchProjects,
                ServerValidateIfNullOrEmpty = true,
                ServerValidateAsync = async (val) => {
                    return serviceInfo.NamespaceDisplayName != null && string.IsNullOrEmpty(ddlNamespaces.SelectedValue)
                        ? new ValidationResults(false, serviceInfo.NamespaceDisplayName + " is required")
                        : string.IsNullOrEmpty(val)
                            ? new ValidationResults(false, serviceInfo.ProjectDisplayName + " is Required")
                            : DB.SecureResources_GetSecureResourceByName((ddlNamespaces.SelectedValue + "/" + val).TrimStart('/'), this.ApplicationId, "I") != null
                                ? new ValidationResults(false, serviceInfo.ProjectDisplayName + " already added to application.")
                                : await serviceInfo.ValidateProjectAsync(credentials, val, this.Context.CancellationToken);
                }
            };

            // Returns a lazy iterator, so no service call happens until the autocomplete request
            // enumerates it.
            IAsyncEnumerable<string> SearchProjects(string filter, AhHttpContext httpContext)
            {
                return GetProjectsAsync();

                async IAsyncEnumerable<string> GetProjectsAsync()
                {
                    // Without a selected namespace, no project names can be listed for services
                    // that use namespaces.
                    if (serviceInfo.NamespaceDisplayName != null && string.IsNullOrEmpty(ddlNamespaces.SelectedValue))
                    {
                        yield break;
                    }

                    // The cache key combines credential and namespace. For example, credential 7
                    // and namespace "team" give "7::team", so lists from different namespaces
                    // never mix.
                    var cacheKey = this.SecureCredentialId + "::" + ddlNamespaces.SelectedValue;
                    // The MemoryCache indexer returns null for a missing or expired key, which
                    // triggers a fresh fetch.
                    var projectNames = projCache[cacheKey] as string[];

                    if (projectNames == null)
                    {
                        string? folder = ddlNamespaces.SelectedValue;
                        var key = cacheKey;
                        // Uses the autocomplete request's own cancellation token rather than the
                        // page's.
                        projectNames = await serviceInfo.GetProjectNamesAsync(credentials, folder).ToArrayAsync(httpContext.CancellationToken);
                        projCache.Add(key, projectNames, new CacheItemPolicy
                        {
                            SlidingExpiration = TimeSpan.FromSeconds(30)
                        });
                    }

                    if (projectNames.Length == 0)
                    {
                        yield break;
                    }

                    foreach (string projectName in projectNames)
                    {
                        // A blank filter returns every name. Otherwise the match is a
                        // case-insensitive substring, so "pi" matches "Api".
                        if (string.IsNullOrWhiteSpace(filter) || projectName.Contains(filter, StringComparison.OrdinalIgnoreCase))
                        {
                            yield return projectName;
                        }
                    }
                }
            }

            // The resource name is "namespace/project" with any leading slash trimmed. For
            // example, "team" and "api" give "team/api", and an empty namespace gives "api". The
            // resource is bound to the credential by qualified name.
            var btnNext = new PostBackButtonLink("Configure Release Mapping »", () => {
                var project = (IssueTrackerProject)Activator.CreateInstance(serviceInfo.ProjectType)!;
                project.Namespace = ddlNamespaces.SelectedValue;
                project.ProjectName = ddlProjects.Value;

                var projectId = (project.Namespace + "/" + project.ProjectName).TrimStart('/');
                var secureResourceId = DB.SecureResources_CreateOrUpdateSecureResource(projectId, null, this.ApplicationId, "I", Persistence.SerializeToPersistedObjectXml(project), credentialInfo.QualifiedName).Value;
                if (project is IVersionFieldProvider)
                    this.Context.Response.Redirect(SelectVersionFieldPage.BuildUrl(secureResourceId));
                else
                    this.Context.Response.Redirect(QueryMilestonesStatusPage.BuildUrl(secureResourceId));
            });

            // The namespace field is hidden for services without namespaces, so the form shows
            // only the project field.
            this.MainContent.Add(
                new SlimFormField(serviceInfo.NamespaceDisplayName + ":", ddlNamespaces) { Visible = serviceInfo.NamespaceDisplayName != null },
                new SlimFormField(serviceInfo.ProjectDisplayName + ":", ddlProjects),
                new ActionButtonContainer(
                    btnNext,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// These static caches are shared by all requests and users. Keying by credential ID keeps
        /// entries for different credentials apart.
        /// </summary>
        private static readonly MemoryCache projCache = new("CreateIssueTrackerProjectPage_Proj");
        private static readonly MemoryCache namespaceCache = new("CreateIssueTrackerProjectPage_Namspac");
    }

    /// <summary>
    /// Polls the tracker for recent versions, then sends the browser on to the release mapping
    /// page. The first render shows progress, and the partial renders triggered by the script run
    /// the query.
    /// </summary>
    [PageTitle("Querying Issue Tracker...")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 400)]
    [CanonicalUrl("/connections/issues/query-milestones")]
    public sealed class QueryMilestonesStatusPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int SecureResourceId { get; set; }

        public static string BuildUrl(int secureResourceId) => BuildUrlBase<QueryMilestonesStatusPage>(Arg("SecureResourceId", secureResourceId));

        /// <summary>
        /// Both render modes load the resource and check privileges before choosing what to show.
        /// </summary>
        protected override async Task CreateChildControlsAsync()
        {
            Element ctlStatus;
            // Loads the resource and requires its deserialized value to be an IssueTrackerProject.
            var projectInfo = DB.SecureResources_GetSecureResource(this.SecureResourceId) ?? throw new ArgumentException($"Issue Tracker (ID={this.SecureResourceId}) not found", nameof(this.SecureResourceId));
            if (projectInfo.Resource is not IssueTrackerProject project)
                throw new ArgumentException($"Issue Tracker \"{projectInfo.SecureResource_Name}\" is not a {nameof(IssueTrackerProject)}.", nameof(this.SecureResourceId));

            var service = IssuesUtil.GetService(project);

            var app = ApplicationCache.GetApplication(projectInfo.Application_Id!) ?? throw new InvalidOperationException($"Application ID={projectInfo.Application_Id} not found");
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Issues_ManageIssues, applicationId: app.Application_Id);

            // Only a partial render performs the query, so the first full render returns at once
            // with a progress block.
            if (this.IsPartialRender())
            {
                try
                {
                    // Fetches up to five recent versions. Their version strings are passed to the
                    // mapping page, which bases its suggestion on them.
                    var versions = await project.GetRecentVersionsAsync(new CredentialResolutionContext(projectInfo.Application_Id), 5, this.Context.CancellationToken);
                    var nextUrl = ConfigureReleaseMappingPage.BuildUrl(this.SecureResourceId, versions.Select(v => v.Version));

                    // The data-ahredirect attribute makes the script below navigate to the mapping
                    // page.
                    ctlStatus = new InfoBlock("Query completed, finalizing...")
                    {
                        Solid = false,
                        BlockType = InfoBlockType.Information,
                        Attributes = { ["data-ahredirect"] = nextUrl }
                    };
                }
                catch (Exception ex)
                {
                    // The error box has no refresh-interval attribute. The script's parseInt then
                    // yields NaN, which is not greater than 0, so polling stops and the error
                    // stays visible.
                    ctlStatus = new InfoBox(InfoBoxType.Error, "Error querying: " + ex.Message);
                }
            }
            else
            {
                // The first render asks the script to re-render this element every 1000 ms until
                // the result arrives.
                ctlStatus = new InfoBlock($"Querying {projectInfo.SecureResource_Name} for recent {service.VersionDisplayName}...")
                {
                    BlockType = InfoBlockType.Progress,
                    Solid = false,
                    Attributes = { ["data-ahrefresh-interval"] = "1000" }
                };
            }

            // An ID is needed because the script finds the element by ID after each partial render
            // replaces it.
            ctlStatus.IsIdRequired = true;
            // The script reads the element's attributes. If a redirect is present it navigates
            // there; otherwise, after the interval, it partially re-renders the element and checks
            // again.
            this.HeadContent.Add(new RenderJQueryDocReadyDelegator(writer => {
                writer.Write("function refresh() {");
                writer.Write("var el = document.getElementById('" + ctlStatus.ID + "');");
                writer.Write("var redirect = el.getAttribute('data-ahredirect');");
                writer.Write("var interval = parseInt(el.getAttribute('data-ahrefresh-interval'));");
                writer.Write("if (redirect) window.location = redirect;");
                writer.Write("else if (interval > 0) setTimeout(function(){ AhWeb.PartialRender(el); refresh(); }, interval);");
                writer.Write("} ");
                writer.Write("refresh();");
            }));

            this.MainContent.Add(
                ctlStatus,
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Left empty. The privilege check runs in CreateChildControlsAsync against the resource's
        /// application.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }

    /// <summary>
    /// Lets the user choose which project field holds version values. It is skipped when only one
    /// field exists.
    /// </summary>
    [ModalPage(MinimumWidth = 640, MinimumHeight = 400)]
    [CanonicalUrl("/connections/issues/select-field")]
    internal sealed class SelectVersionFieldPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int SecureResourceId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string? RecentVersionsCsv { get; set; }

        public static string BuildUrl(int secureResourceId) => BuildUrlBase<SelectVersionFieldPage>(Arg("SecureResourceId", secureResourceId));

        protected override async Task CreateChildControlsAsync()
        {
            // Requires the stored resource to implement IVersionFieldProvider. Only such projects
            // are sent to this page.
            var issueTackerInfo = DB.SecureResources_GetSecureResource(this.SecureResourceId) ?? throw new ArgumentException($"Issue Tracker (ID={this.SecureResourceId}) not found", nameof(this.SecureResourceId));
            if (issueTackerInfo.Resource is not IVersionFieldProvider issueTacker)
                throw new ArgumentException($"Issue Tracker \"{issueTackerInfo.SecureResource_Name}\" is not a {nameof(IVersionFieldProvider)}.", nameof(this.SecureResourceId));

            // The cast assumes the provider is also an IssueTrackerProject, which is what the
            // service lookup needs.
            var service = IssuesUtil.GetService((IssueTrackerProject)issueTacker);

            var app = ApplicationCache.GetApplication(issueTackerInfo.Application_Id!) ?? throw new InvalidOperationException($"Application ID={issueTackerInfo.Application_Id} not found");
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Issues_ManageIssues, applicationId: app.Application_Id);

            // Each field the project reports becomes an option, and the service's default field is
            // preselected.
            var ddlFields = new Select();
            await foreach (var field in issueTacker.EnumerateVersionFieldsAsync(new CredentialResolutionContext(issueTackerInfo.Application_Id), this.Context.CancellationToken))
                ddlFields.Items.Add(new Option(field, field, field == service.DefaultVersionFieldName));

            // Exactly one field leaves nothing to choose, so the page redirects without saving a
            // field choice.
            if (ddlFields.Items.Count == 1)
            {
                // if there's only one field, just go to the query screen instead.
                this.Context.Response.Redirect(QueryMilestonesStatusPage.BuildUrl(this.SecureResourceId));
                return;
            }

            this.MainContent.Add(
                new CuteInfoBox(
                    "Select Release Mapping Field",
                    new SimplePageControl(
                        new P($"BuildMaster uses a field on {service.ServiceName} {service.ProjectDisplayName}s to associate issues with releases. " +
                            $"This {service.ProjectDisplayName} has multiple fields that could be used for this purpose."),
                        new P("We generally recommend using " + service.DefaultVersionFieldName + ".") { Visible = ddlFields.Items.Any(i => i.Value == service.DefaultVersionFieldName) },
                        new P("After selecting a field, you'll choose how BuildMaster releases should be mapped.")
                    ),
                    "issues-map-releases.svg"
                ),
                new SlimFormField(service.ServiceName + " " + service.ProjectDisplayName + " field:", ddlFields),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(EditIssueTrackerProjectPage.BuildUrl(this.SecureResourceId), "Use advanced mapping...") {
                            Color = ButtonColor.Secondary,
                            Solid = false
                        }
                    ),
                    new PostBackButtonLink("Configure Release Mapping »", () => {
                        // Saves the chosen field into the stored project under the same resource
                        // ID. The page then polls for versions, which leads on to the mapping
                        // page.
                        issueTacker.VersionFieldName = ddlFields.SelectedValue;
                        DB.SecureResources_CreateOrUpdateSecureResource(issueTackerInfo.SecureResource_Name, issueTackerInfo.SecureResource_Description, issueTackerInfo.Application_Id, issueTackerInfo.ResourceType_Code, Persistence.SerializeToPersistedObjectXml(issueTacker), issueTackerInfo.Credential_Name, issueTackerInfo.SecureResource_Id);
                        this.Context.Response.Redirect(QueryMilestonesStatusPage.BuildUrl(this.SecureResourceId));
                    }),
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Left empty. The privilege check runs in CreateChildControlsAsync against the resource's
        /// application.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
