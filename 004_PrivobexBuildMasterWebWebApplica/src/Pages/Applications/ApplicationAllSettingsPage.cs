/*
 * Builds an application's settings page as two columns: the left one links to component,
 * application, legacy and advanced settings pages, and the right one shows connections, variables
 * and resource monitors. CreateChildControlsAsync invalidates the application cache, loads the
 * application model and assembles the control tree, awaiting three helpers that each return a
 * finished table or container. The connections helper deserializes each secure resource's stored
 * XML and chooses a row layout by resource type, then lists the application's credentials that no
 * generic resource row already showed. The variable summary merges stored variables in this
 * application's scope with template variables declared by its valid pipelines. Delete buttons call
 * static AJAX methods that check privileges themselves before removing a record.
 */
using System.Diagnostics.CodeAnalysis;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Variables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings;
using Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.CI;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Docker;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.IssueTracker;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.BuildMaster.Web.WebApplication.Pages.Databases;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.BuildMaster.Web.WebApplication.Pages.Variables;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.CIServers;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.IssueTrackers;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensions.Git;
using Privobex.Extensions.SecureResources;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications;

[CanonicalUrl("/settings")]
[ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.Settings)]
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
[PageTitle("Application Settings")]
internal sealed partial class ApplicationAllSettingsPage : BuildMasterSimplePage, IApplicationHandler
{
    /// <summary>
    /// Identifies the application whose settings are shown; every link, query and permission check
    /// on the page is scoped to it.
    /// </summary>
    public ApplicationId ApplicationId {get;set;}
    /// <summary>
    /// Produces this page's URL for one application through the shared base helper, keyed by this
    /// page type.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId) => BuildMasterSimplePage.BuildUrlBase<ApplicationAllSettingsPage>(applicationId);
    protected override async Task CreateChildControlsAsync()
    {
        // Clearing the cache first means the model built on the next line reads current data
        // rather than cached entries.
        ApplicationCache.Invalidate();
        var app = new ApplicationModel(this.ApplicationId);
        // Runs before the configuration is read because the Sources flags decide, below, whether
        // the Docker links are visible.
        app.EnsureCorrectSourcesValue();
        var ai = app.Application;
        var ac = ai.ApplicationConfiguration;

        // The tree is a banner, the onboarding controls, then a wrapper holding a "left" and a
        // "right" div, which the stylesheet from AddSideBySideResources lays out side by side. The
        // awaited helpers inside the argument list run one after another while the tree is built,
        // so the page waits for all three.
        MainContent.Add(
            new BuildMasterBanner(this.ApplicationId, this.Title),
            new ContentContainer(
                new OnboardingUtil(this, this.ApplicationId).CreateOnboardingControls(),
                new Div(
                    new Div(
                        new TitledContainer("Components",
                            new Ul(
                                new Li(new A(ListScriptsPage.BuildUrl(this.ApplicationId), "Scripts")),
                                new Li(new A(ListPipelinesPage.BuildUrl(this.ApplicationId), "Pipelines")),
                                new Li(new A(ConfigurationFileOverviewPage.BuildUrl(this.ApplicationId.Id), "Configuration Files")),
                                new Li(
                                    new A(ListDockerfilesPage.BuildUrl(this.ApplicationId.Id), "Dockerfiles"),
                                    " | ",
                                    new A(ListDockerRunConfigurations.BuildUrl(this.ApplicationId.Id), "Docker Run Configs"))
                                {
                                    // Docker links appear when either flag set includes Docker.
                                    // For example, an application whose Sources include Docker but
                                    // whose build features do not still shows both Dockerfile
                                    // links.
                                    Visible = ac.Sources.HasFlag(ApplicationSources.Docker) || ac.BuildFeatures.HasFlag(ApplicationBuildFeatures.Docker)
                                },
                                new Li(new A(ListDockerComposeFilesPage.BuildUrl(this.ApplicationId.Id), "Docker Compose Files"))
                                {
                                    // Uses the same condition as the Dockerfiles item, so the two
                                    // Docker items always appear or hide together.
                                    Visible = ac.Sources.HasFlag(ApplicationSources.Docker) || ac.BuildFeatures.HasFlag(ApplicationBuildFeatures.Docker)
                                }
                            )
                        ),
                        new TitledContainer("Application", new Ul(
                            new Li(new A(RenameApplicationPage.BuildUrl(this.ApplicationId), "Rename Application").ToModalLink(true)),
                            new Li(new A(EditApplicationDetailsPage.BuildUrl(this.ApplicationId), "Change Slug, Icon, and Details").ToModalLink(true)),
                            new Li(new A(EditApplicationFeaturesPage.BuildUrl(this.ApplicationId), "Configure Build & Release Features").ToModalLink(true)),
                            new Li(new A(ApplicationTasksPage.BuildUrl(this.ApplicationId.Id), "Permissions")))
                        ),
                        new TitledContainer("Legacy", new Ul(
                            new Li(new A(LegacySettingsPage.BuildUrl(this.ApplicationId), "Other Legacy Settings").ToModalLink(true)))
                        )
                        {
                            // The Legacy section appears only when the application configuration
                            // has non-empty legacy build pages text.
                            Visible = !string.IsNullOrEmpty(ac.BuildPagesText)
                        },
                        new TitledContainer("Advanced", new Ul(
                            new Li(         new A(ConfigureApplicationArtifactSettingsPage.BuildUrl(this.ApplicationId), "Artifact & Component Hosting").ToModalLink(true)),
                            new Li(         new A(GitSettingsPage.BuildUrl(this.ApplicationId), "Git Library Settings").ToModalLink(true)),
                            new Li(         new A(DatabasesOverviewPage.BuildUrl(this.ApplicationId, false), "Database Connections")),
                            new Li(         
                                new SimplePageControl(
                                    new A(PurgeApplicationPage.BuildUrl(this.ApplicationId, true), "Deactivate").ToModalLink(AllApplicationsPage.BuildUrl()),
                                    " | "
                                )
                                {
                                    // Deactivate is offered only while the application is active,
                                    // and its trailing separator hides with it; Purge is shown in
                                    // every case.
                                    Visible = (bool)app.Application.Active_Indicator,
                                },
                                new A(PurgeApplicationPage.BuildUrl(this.ApplicationId, false), "Purge").ToModalLink(AllApplicationsPage.BuildUrl())
                            ),
                            new Li(         new A(BackupApplicationsPage.BuildUrl(this.ApplicationId), "Backup").ToModalLink(true))
                        ))
                    )
                    {
                        // The "left" and "right" classes are the hooks the page stylesheet uses
                        // for the two-column layout.
                        Class = "left",
                    },
                    new Div(
                        new TitledContainer(
                            new TitledContainerHeading(
                                "Connections",
                                new A(ListSecureResourcesPage.BuildUrl(this.ApplicationId), "view all"),
                                " | ",
                                new A(SelectConnectionTypePage.BuildUrl(this.ApplicationId), "add").ToModalLink(true)
                            ),
                            await this.GetConnectionsTableAsync()
                        ),
                        (await VariableSummary22.CreateAsync(this.ApplicationId)),
                        await this.GetResourceMonitorsContainerAsync()
                    )
                    {
                        Class = "right",
                    }
                )
                {
                    Class = "application-all-settings-wrapper",
                }
            )
        );
    }
    /// <summary>
    /// Wraps the monitor table in a titled container with "add job" and "add monitor" links. Any
    /// exception raised while building the table becomes an error box, so one unreadable monitor
    /// doesn't stop the rest of the settings page from rendering.
    /// </summary>
    private async Task<SimplePageControl> GetResourceMonitorsContainerAsync()
    {
        try
        {
            return new TitledContainer(
                new TitledContainerHeading(
                    "Resource Monitors & Scheduled Jobs",
                    new A(EditScheduledJobPage.BuildUrl(null, this.ApplicationId), "add job").ToModalLink(true),
                    " | ",
                    new A(SelectResourceMonitorTypePage.BuildUrl(this.ApplicationId), "add monitor").ToModalLink(true)
                ),
                await this.GetResourceMonitorsTableAsync()
            );
        }
        catch (Exception ex)
        {
            // The exception message goes into the heading's tooltip, and the paragraph sends the
            // user to the admin page, where the monitors can be fixed.
            return InfoBox.Error(
                new H2("Error Displaying Resource Monitors & Scheduled Jobs") { Title = ex.Message },
                new P("Navigate to Admin > Resource Monitors & Scheduled Jobs to resolve this error.")
            );
        }
    }
    /// <summary>
    /// Builds one row per monitor of this application: the monitor label, its trigger in
    /// parentheses, an arrow and the action, followed by a delete button. No work is awaited, so
    /// the table is returned as a completed task.
    /// </summary>
    private Task<AhTable> GetResourceMonitorsTableAsync()
    {
        var table = new AhTable();

        // Only decides whether the monitor label becomes an edit link; the delete button further
        // down is built the same way for every user.
        var canManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Monitors_ManageMonitors, applicationId: this.ApplicationId);
        var monitors = ResourceMonitorModel.GetResourceMonitors(applicationId: this.ApplicationId);
        foreach (var resourceMonitorObj in monitors)
        {
            object? triggerLabel;
            // The trigger label comes from one of three cases: scheduled jobs describe their cron
            // expression, monitors without a resource show an italic "none", and all others show
            // the resource's own description.
            if (resourceMonitorObj.Monitor is ScheduledJobMonitor sj)
            {
                var cron = new SimpleCronExpression(sj.CronExpression);
                // TrimStart strips leading whitespace from the cron description, and the
                // null-conditional leaves the label null when no description is produced.
                triggerLabel = cron.GetDescription()?.TrimStart();
            }
            else if (resourceMonitorObj.Resource == null)
            {
                triggerLabel = new I("none");
            }
            else
            {
                // The description is turned into HTML before it is wrapped as literal markup, so
                // it is not written out as raw text.
                triggerLabel = new LiteralHtml(resourceMonitorObj.Resource.GetDescription().ToHtml());
            }

            // Built as literal HTML first, then swapped for an edit link around the same content
            // when the user may manage monitors.
            object monitorLabel = new LiteralHtml(resourceMonitorObj.Monitor.GetDescription().ToHtml());
            if (canManage)
                monitorLabel = new A(monitorLabel) { Href = EditResourceMonitorPage.BuildUrl(resourceMonitorObj.MonitorInfo.ResourceMonitor_Id) }.ToModalLink();

            var actionLabel = new LiteralHtml(resourceMonitorObj.Trigger.GetDescription().ToHtml());

            var deleteButton = new SmallDeleteButton
            {
                Href = DeleteResourceMonitorPage.BuildUrl(resourceMonitorObj.MonitorInfo.ResourceMonitor_Id),
            };

            // Inactive monitors get struck through; comparing with "== true" treats a null
            // indicator as active.
            table.AddRow(
                new AhTableCell(monitorLabel, " (", triggerLabel, ") → ", actionLabel)
                {
                    Style = resourceMonitorObj.MonitorInfo.Inactive_Indicator == true ? "text-decoration: line-through;" : null
                },
                deleteButton
            );
        }

        // With no monitors, a single message row spans both columns, the description column and
        // the delete column.
        if (table.Body.Rows.Count <= 0)
            table.AddRow(new AhTableCell("This application has no resource monitors") { ColumnSpan = 2 });

        return Task.FromResult(table);
    }
    private sealed partial class VariableSummary22 : Div
    {
        /// <summary>
        /// Collects the template variables of the application's valid pipelines, loads stored
        /// variables in the application's (or a matching group's) scope, and writes one row per
        /// stored variable. It then adds the prompted variables that no stored variable of the same
        /// name covers, and finally a placeholder row if the table is still empty.
        /// </summary>
        public static async Task<VariableSummary22> CreateAsync(ApplicationId applicationId)
        {
            List<PromptedPipelineVariableInfo22> promptedPipelineVariables;
            // The raft item source is disposed as soon as the pipeline items are read, before any
            // other database work begins.
            using (var raftItems = new RaftItemSource(false))
            {
                var pipelineItems = await raftItems.GetItemsAsync(applicationId, RaftItemType.Pipeline).ConfigureAwait(false);
                // Pipelines that fail to load (Valid is false) are skipped; each template variable
                // of each valid pipeline becomes one entry. For example, two valid pipelines
                // declaring two variables and one variable give three entries.
                promptedPipelineVariables = (
                    from item in pipelineItems
                    let pipelinelr = PipelineCache.GetPipeline(item.RaftItemId)
                    where pipelinelr.Valid
                    let pipeline = pipelinelr.Pipeline
                    from v in pipeline.TemplateVariables
                    select new PromptedPipelineVariableInfo22(pipelinelr, v)
                ).ToList();
            }

            var tblVariables = new AhTable();

            // A context that carries only the application ID, with every other argument null; it
            // drives the permission check and the header links.
            var context = new SimpleBuildMasterContext(
                null,
                applicationId,
                null,
                null,
                null,
                null,
                null,
                null
            );

            // Holds all application groups so a variable's group can be tested as an ancestor of
            // the context's group.
            var appGroups = new ApplicationGroupChain(DB.Context.Default.ApplicationGroups_GetApplicationGroups());

            // Editing needs manage permission; when infrastructure sync is enabled, the context
            // must also carry a group or an application ID.
            var canEdit = Util.Variables.UserCanManage(context) // must be able to manage variables
                && (!BuildMasterConfig.InfrastructureSync.Enabled // unless infrastructure sync is enabled
                    || context.ApplicationGroupId != null || context.ApplicationId != null); // and we are not in the scope of an application or group

            // Keeps application-scoped variables of this application, and group-scoped variables
            // only when the context has a group that equals the variable's group or descends from
            // it; every other variable is dropped. A variable flagged for Application but bound to
            // another application falls through to the group test. Results are sorted by the text
            // of the name.
            var sortedVariables = (await Data.DB.Variables_GetVariablesAsync())
                .Select(v => new BuildMasterVariable(v))
                .Where(v =>
                {
                    if (v.Scope.HasFlag(BuildMasterVariableScope.Application) && v.ApplicationId == applicationId)
                        return true;
                    else if (v.Scope.HasFlag(BuildMasterVariableScope.ApplicationGroup))
                        return context.ApplicationGroupId.HasValue
                            && (context.ApplicationGroupId == v.ApplicationGroupId || appGroups.IsDescendantOfGroup(v.ApplicationGroupId.Value, context.ApplicationGroupId.Value));
                    else
                        return false;
                })
                .OrderBy(v => v.Name.ToString())
                .ToList();

            // The summary exists before any row is built so that each row's links and delete
            // button can name it as the control to update when a modal closes.
            var parent = new VariableSummary22(tblVariables, context, canEdit);

            // Working on a set copy lets stored-variable names strike out matching prompted
            // entries without changing the original list.
            var promptedPipelineVariablesHashSet = promptedPipelineVariables.ToHashSet();
            foreach (var variable in sortedVariables)
            {
                // A prompted variable with the same name as a stored one is dropped, so it appears
                // once, as the stored variable's editable row.
                promptedPipelineVariablesHashSet.RemoveWhere(t => variable.Name.Equals(t.VariableName));

                // Sensitive values are never shown; a value that is missing or empty is displayed
                // as "(empty)".
                var valueStr = variable.Sensitive
                    ? "(hidden)"
                    : AH.CoalesceString(variable.UnprocessedValue, "(empty)");

                var row = CreateRow(variable, parent, canEdit, new SimpleHtml.Span(valueStr));

                tblVariables.AddRow(row);
            }

            // Each prompted variable not covered above links to its info page and names the
            // pipeline that prompts for it. The blank third cell keeps these rows at the three
            // columns that stored-variable rows use.
            foreach (var variable in promptedPipelineVariablesHashSet)
            {
                // When the prefixed name could not be parsed, VariableName is null and the raw
                // prefixed name is shown inside an error block instead.
                tblVariables.AddRow(new AhTableRow(
                    new ModalHyperLink((object?)variable.VariableName ?? InfoBlock.Error(variable.PrefixedVariableName)) { Href = PromptedVariableInfoPage.BuildUrl(applicationId, variable.PipelineId, variable.PrefixedVariableName) },
                    new SimpleHtml.I([
                        "prompted by ",
                        new A(PipelineOverviewPage.BuildUrl(variable.PipelineId, applicationId), variable.TemplateName),
                        " pipeline"
                    ]) { Class = "prompted" },
                    new AhTableCell(" ")
                ));
            }

            // Runs after both loops, so the message appears only when there are neither stored nor
            // prompted variables.
            if (tblVariables.Body.Rows.Count == 0)
                tblVariables.AddRow(new AhTableRow("There are no variables defined in this application."));

            return parent;
        }
        /// <summary>
        /// Sets a fixed, required ID and class so the control can be found and refreshed when
        /// modals that name it in UpdateOnClose close.
        /// </summary>
        private VariableSummary22(AhTable tblVariables, Privobex.BuildMaster.Extensibility.IBuildMasterContext context, bool showAddLinks)
        {
            this.ID = "variable-summary";
            this.IsIdRequired = true;
            this.Classes.Add("variable-summary-62");

            // The bulk edit, view all and add links hide together unless the user can edit; "view
            // all" falls back to the default ID value when the context has no application.
            Controls.Add(new TitledContainer(new TitledContainerHeading("Variables", new Div(
                new ModalHyperLink(EditJsonVariablesPage.BuildUrl(context), "bulk edit") { UpdateOnClose = this },
                " | ",
                new A(SystemVariablesOverviewPage.BuildUrl(context.ApplicationId.GetValueOrDefault()), "view all"),
                " | ",
                new ModalHyperLink(CreateOrEditVariablePage.BuildUrl(context), "add") { UpdateOnClose = this }
            ) { Visible = showAddLinks }),
                tblVariables));
        }
        /// <summary>
        /// Builds a three-cell row: the name, the value and a delete action. Editing is allowed
        /// only for users who can edit, on variables with a single scope that isn't Global. For
        /// example, a global variable shows a plain name and the disabled icon even to a user with
        /// manage rights. Each toggled pair is built in full, and visibility picks which half
        /// renders.
        /// </summary>
        private static AhTableRow CreateRow(BuildMasterVariable variable, VariableSummary22 parent, bool canEdit, ISimpleControl value, string? helpText = null)
        {
            var showEditLink = canEdit
                && variable.HasMultipleScopes == false
                && variable.Scope != BuildMasterVariableScope.Global;

            var row = new AhTableRow();

            row.Cells.Add(new AhTableCell(
                new SimpleHtml.Span(variable.Name) { Visible = !showEditLink },
                new ModalHyperLink(CreateOrEditVariablePage.BuildUrl(variable.Id), variable.Name.ToString()) { Visible = showEditLink, UpdateOnClose = parent }
            ));

            // The "fixed-width" class styles the value cell and leaves its content unchanged.
            row.Cells.Add(new AhTableCell(value) { Class = "fixed-width" });

            // Stands in for the delete button whenever editing is not allowed, and its tooltip
            // explains why.
            var disabledIcon = new SimpleHtml.Span() { Class = "icon delete disabled", Visible = !showEditLink };
            disabledIcon.Attributes.Add("title", "This variable value cannot be edited or deleted because either your account does not have permission or it has multiple scopes. Visit the Variables page to delete it.");

            // The button sends the variable's ID to DeleteVariable through an action handler after
            // the confirmation prompt, then refreshes the whole summary.
            row.Cells.Add(new AhTableCell(
                new ActionButtonContainer(
                    new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteVariable, (int)variable.Id), "Deleting a variable may affect plan executions. Are you sure you want to delete this variable?") { Visible = showEditLink, UpdateOnClose = parent },
                    disabledIcon
                )
            ));

            return row;
        }
        /// <summary>
        /// An AJAX entry point whose task check runs inside the method, as
        /// ForceManualTaskValidation requires. The variable is looked up first because the
        /// permission check needs its record; if the ID no longer exists, the method returns
        /// without doing anything.
        /// </summary>
        [AjaxMethod, ForceManualTaskValidation]
        private static void DeleteVariable(int variableId)
        {
            var variableInfo = Data.DB.Variables_GetVariable(variableId);
            if (variableInfo == null)
                return;

            Util.Variables.ValidateManagePermissions(variableInfo);

            Data.DB.Variables_DeleteVariable(variableId);
        }

        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = nameof(PromptedPipelineVariableInfo22) + " is an internal implementation detail that will never be exposed publicly because it is a nested private class.")]
        private sealed partial class PromptedPipelineVariableInfo22
        {
            /// <summary>
            /// Kept so the pipeline's name and ID can be read later for the "prompted by" link.
            /// </summary>
            private readonly PipelineLoadResults pipelinelr;

            public PromptedPipelineVariableInfo22(PipelineLoadResults plr, TemplateVariable v)
            {
                this.pipelinelr = plr;
                // The name is first normalized to a prefixed form and then parsed; the summary
                // shows an error block whenever parsing yields null.
                this.PrefixedVariableName = EnsurePrefix(v.Name);
                this.VariableName = RuntimeVariableName.TryParse(this.PrefixedVariableName);
            }
            public string PrefixedVariableName { get; }
            public RuntimeVariableName VariableName { get; }
            public string TemplateName => this.pipelinelr.Name;
            public RaftItemId PipelineId => this.pipelinelr.PipelineId;

            private static string EnsurePrefix(string v)
            {
                if (!v.StartsWith("@") && !v.StartsWith("%") && !v.StartsWith("$"))
                    return "$" + v;
                else
                    return v;
            }
        }
    }
    /// <summary>
    /// Builds a three-column table: a label, a status block and a delete control, one row per
    /// secure resource, then one row per application credential not already shown. Git, CI, Docker
    /// and issue-tracker resources each get their own label and status logic; every other resource
    /// type gets a generic row that also names its credential.
    /// </summary>
    private async Task<AhTable> GetConnectionsTableAsync()
    {
        var table = new AhTable();
        // Names of credentials shown inside generic resource rows, so the second loop lists each
        // remaining credential only once.
        var usedOtherCredentials = new HashSet<string>();

        // Controls delete-button visibility and whether names render as edit links.
        var canManage = UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Connections_ManageConnections, applicationId: this.ApplicationId);

        // Only credentials owned by this application, keyed by name; two such credentials with the
        // same name would make ToDictionary throw.
        var appCredentials = (await Data.DB.Credentials_GetCredentialsAsync())
            .Where(c => c.Application_Id == this.ApplicationId)
            .ToDictionary(k => k.Credential_Name);

        var resources = await Data.DB.SecureResources_GetSecureResourcesAsync(this.ApplicationId);

        foreach (var resourceInfo in resources)
        {
            SecureResource? resource = null;
            try
            {
                // The credential name comes from the database row, not from the deserialized XML.
                resource = Persistence.DeserializeFromPersistedObjectXml<SecureResource>(resourceInfo.Configuration_Xml, true);
                resource.CredentialName = resourceInfo.Credential_Name;
            }
            catch (Exception ex)
            {
                // An unreadable resource still gets a row: an "Unknown" error block with the
                // exception in its tooltip, the stored name and credential, and a delete link;
                // "continue" then skips the type-specific layout.
                table.AddRow(
                    new InfoBlock("Unknown") { Title = ex.Message, BlockType = InfoBlockType.Error },
                    new AhTableCell(resourceInfo.SecureResource_Name, " (", resourceInfo.Credential_Name, ")"),
                    new SmallDeleteButton
                    {
                        Href = DeleteConnectionPage.BuildUrl(resourceInfo.SecureResource_Id),
                        Visible = canManage,
                        UpdateOnClose = table,
                    }
                );
                continue;
            }

            // The name test ignores case. For example, a Git repository "Main" and a CI project
            // "main" both get their type appended, which tells the two apart.
            var hasDuplicateName = resources.Where(sr => sr.SecureResource_Name.Equals(resourceInfo.SecureResource_Name, StringComparison.OrdinalIgnoreCase)).Count() > 1;

            if (resource is GitRepository gitResource)
            {
                var repo = new Privobex.BuildMaster.Web.WebApplication.Git.GitConnection(resourceInfo);

                InfoBlock toolTip;

                // OK shows the last sync time, as a warning once it is more than ten minutes old.
                // Unknown shows "Not Synced" for repositories kept locally and "Remote-only"
                // otherwise. Every other status shows "Error" with the connection message as its
                // tooltip.
                switch (repo.AhCache.ConnectionStatus)
                {
                    default:
                        toolTip = new InfoBlock("Error")
                        {
                            BlockType = InfoBlockType.Error,
                            Title = repo.AhCache.ConnectionMessage
                        };
                        break;
                    case GitConnectionStatus.OK:
                        toolTip = new InfoBlock($"Synced {WUtil.FormatUtcDateTime(repo.AhCache.LastCached)}")
                        {
                            BlockType = (DateTime.UtcNow - repo.AhCache.LastCached)?.TotalMinutes > 10
                                ? InfoBlockType.Warning
                                : InfoBlockType.Notice,
                            Title = WUtil.FormatUtcDateTime(repo.AhCache.LastCached, DateTimeFormat.Utc),
                        };
                        break;
                    case GitConnectionStatus.Unknown:
                        toolTip = repo.Repository is { SyncLocal: true }
                            ? InfoBlock.Warning("Not Synced")
                            : InfoBlock.Info("Remote-only");
                        break;
                }

                // Each branch's status block is switched to the non-solid style before use.
                toolTip.Solid = false;

                // Service repositories are expected to be named "namespace/repository"; generic
                // repositories expect their own connection name, so they never get the extra
                // suffix.
                var expectedRepoName = gitResource switch
                {
                    GitServiceRepository service => service.Namespace + "/" + service.RepositoryName,
                    Privobex.Extensions.Git.GenericGitRepository => repo.ConnectionName,
                    _ => null
                };
                // The extension's assembly name, lowercased, is added as a CSS class alongside
                // "ci-icon" and "git".
                object? label = new A(GitRepositoryDetailsPage.BuildUrl(resourceInfo.SecureResource_Id), $"{repo.ConnectionName}{(hasDuplicateName ? " (Git Repository)" : String.Empty)}")
                {
                    Classes = { "ci-icon", "git", resource.GetType().Assembly.GetName().Name!.ToLower() }
                }.ToModalLink();
                // When the names differ, the expected name follows the link. For example,
                // connection "api" for namespace "team", repository "api" renders as "api
                // (team/api)".
                if (repo.ConnectionName != expectedRepoName)
                {
                    label = new SimplePageControl(label, $" ({expectedRepoName})");
                }

                table.AddRow(
                    label,
                    toolTip,
                    new SmallDeleteButton
                    {
                        Href = DeleteGitRepositoryPage.BuildUrl(resourceInfo.SecureResource_Id),
                        Visible = canManage,
                        UpdateOnClose = table,
                    }
                );
            }
            else if (resource is Privobex.Extensibility.CIServers.CIProject ciResource)
            {
                // Three states: never synced gives a warning, a successful sync shows its time (as
                // a warning once older than ten minutes), and a recorded sync error shows "Error"
                // with the message as tooltip.
                var prodRepo = new CIServerConnection(resourceInfo, ciResource);

                var toolTip = prodRepo.Project.LastSync == null
                    ? InfoBlock.Warning("Not yet synced")
                    : prodRepo.Project.LastSyncError == null
                        ? new InfoBlock($"Synced {WUtil.FormatUtcDateTime(prodRepo.Project.LastSync)}")
                        {
                            BlockType = (DateTime.UtcNow - prodRepo.Project.LastSync)?.TotalMinutes > 10
                                ? InfoBlockType.Warning
                                : InfoBlockType.Notice,
                            Title = WUtil.FormatUtcDateTime(prodRepo.Project.LastSync, DateTimeFormat.Utc),
                        }
                        : new InfoBlock("Error")
                        {
                            BlockType = InfoBlockType.Error,
                            Title = prodRepo.Project.LastSyncError
                        };

                toolTip.Solid = false;

                // The display name is used when one is set, otherwise the project ID; the
                // lowercased service name becomes the icon class.
                string title = AH.CoalesceString(ciResource.ProjectDisplayName, ciResource.ProjectId),
                    type = prodRepo.Service.ServiceName.ToLower();
                object? label = new A(CIProjectDetailsPage.BuildUrl(resourceInfo.SecureResource_Id), $"{title}{(hasDuplicateName ? " (CI Project)" : String.Empty)}")
                {
                    Classes = { "ci-icon", type }
                }.ToModalLink();
                // When a display name is shown, the project ID is appended in parentheses, so "Web
                // App" with ID "42" reads "Web App (42)".
                if (title != ciResource.ProjectId)
                {
                    label = new SimplePageControl(label, hasDuplicateName ? " (CI Project)" : String.Empty, $" ({ciResource.ProjectId})");
                }

                table.AddRow(
                    label,
                    toolTip,
                    new SmallDeleteButton
                    {
                        Href = DeleteCIProjectPage.BuildUrl(resourceInfo.SecureResource_Id),
                        Visible = canManage,
                        UpdateOnClose = table
                    }
                );
            }
            else if (resource is Extensions.SecureResources.DockerRepository dockerResource)
            {
                // ProGet repositories use their repository name, generic ones the last path
                // segment (for example "host/team/app" gives "app"), and every other type asks the
                // resource, using a credential context for this application.
                var repoName = resource switch
                {
                    Extensions.SecureResources.ProGetDockerRepository { RepositoryName: var name } => name,
                    Extensions.SecureResources.GenericDockerRepository { Repository: var name } => name?.Split("/").Last(),
                    _ => dockerResource.GetRepository(new CredentialResolutionContext(this.ApplicationId, null))
                };

                // Case-insensitive, so a connection named "App" matches repository "app".
                bool resourceNameMatches = string.Equals(repoName, resourceInfo.SecureResource_Name, StringComparison.OrdinalIgnoreCase);

                // For ProGet, a matching name shows just "on X feed", otherwise the repository is
                // named too. For a generic repository whose name matches, the range slice drops
                // the trailing name from the path, so "host/team/app" becomes "at host/team/";
                // otherwise the whole path is shown.
                var contextBlock = resource switch
                {
                    Extensions.SecureResources.ProGetDockerRepository pgResource =>
                        $"{(resourceNameMatches ? $"on {pgResource.FeedName} feed " : $"{pgResource.RepositoryName} on {pgResource.FeedName} feed")}",
                    Extensions.SecureResources.GenericDockerRepository genericResource =>
                        resourceNameMatches ? $"at {genericResource.Repository[..^repoName!.Length]}" : $"{genericResource.Repository}",
                    _ => null
                };

                // The arms are tested in order. A generic repository whose full path equals the
                // connection name shows only that path; otherwise a context block is appended in
                // parentheses; if there is no block but the name matches, the name alone is shown;
                // else the repository name follows in parentheses.
                string repoNameForDisplay = resource switch
                {
                    Extensions.SecureResources.GenericDockerRepository { Repository: var generic } when !resourceNameMatches && string.Equals(generic, resourceInfo.SecureResource_Name, StringComparison.OrdinalIgnoreCase) => generic,
                    _ when contextBlock != null => resourceInfo.SecureResource_Name + " (" + contextBlock + ")",
                    _ when resourceNameMatches => resourceInfo.SecureResource_Name,
                    _ => resourceInfo.SecureResource_Name + " (" + repoName + ")"
                };

                // Docker rows have no status block, so the label spans two columns; deletion runs
                // through DeleteSecureResource after a confirmation.
                table.AddRow(
                    new AhTableCell(
                        new SimpleHtml.Span { Class = "script-icon dockerfile" },
                        new A(DockerRepositoryInfoPage.BuildUrl(resourceInfo.SecureResource_Id), $"{repoNameForDisplay}").ToModalLink()
                    ) { ColumnSpan = 2 },
                    new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteSecureResource, resourceInfo.SecureResource_Id), "Are you sure you want to delete this repository?\n\nThis may cause errors in scripts or other things that use this resource.")
                    {
                        Visible = canManage,
                        UpdateOnClose = table
                    }
                );
            }
            else if (resource is Privobex.Extensibility.IssueTrackers.IssueTrackerProject project)
            {
                // Same three states as CI projects, but a successful sync stays a notice however
                // old it is.
                var toolTip = project.LastSync == null
                    ? InfoBlock.Warning("Not yet synced")
                    : project.LastSyncError == null
                        ? new InfoBlock("Synced " + WUtil.FormatUtcDateTime(project.LastSync))
                        {
                            BlockType = InfoBlockType.Notice,
                            Title = WUtil.FormatUtcDateTime(project.LastSync, DateTimeFormat.Utc),
                        }
                        : new InfoBlock("Error")
                        {
                            BlockType = InfoBlockType.Error,
                            Title = project.LastSyncError
                        };

                toolTip.Solid = false;

                var name = resourceInfo.SecureResource_Name;
                // The extension's assembly name, lowercased, serves as the icon class.
                string type = project.GetType().Assembly.GetName().Name!.ToLower();

                // Starts as plain text. Managers get an edit link with the same text. Others see
                // the full project name appended when it differs from the connection name.
                object? label = name + (hasDuplicateName ? " (Issue Tracker)" : String.Empty);
                if (canManage)
                {
                    var esLink = new A(EditIssueTrackerProjectPage.BuildUrl(resourceInfo.SecureResource_Id), (string)label)
                        {
                            Classes = { "ci-icon", "issue", type }
                        }
                        .ToModalLink(table);

                    label = esLink;
                }
                else if (name != IssueTracking.IssuesUtil.FullProjectName(project))
                {
                    label = new SimplePageControl(label, hasDuplicateName ? " (Issue Tracker)" : String.Empty, $" ({IssueTracking.IssuesUtil.FullProjectName(project)})");
                }

                table.AddRow(
                    label,
                    toolTip,
                    new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteSecureResource, resourceInfo.SecureResource_Id), "Are you sure you want to delete this resource?\n\nThis may cause errors in scripts or other things that use this resource.")
                    {
                        Visible = canManage,
                        UpdateOnClose = table
                    }
                );
            }
            else
            {
                // Every other resource type: its name (an edit link for managers), the extension
                // component's name, and its credential.
                Element resourceNameElem;
                if (canManage)
                {
                    resourceNameElem = new A(SecureResources.EditSecureResourcePage.BuildUrl(resourceInfo.SecureResource_Id), resourceInfo.SecureResource_Name).ToModalLink(table);
                }
                else
                {
                    resourceNameElem = new SimpleHtml.Span(resourceInfo.SecureResource_Name);
                }

                // Stays "anonymous" unless the credential name is one of this application's
                // credentials, so a name that isn't found among them also shows as anonymous.
                Element credNameElem = new SimpleHtml.I("anonymous");
                if (!string.IsNullOrEmpty(resourceInfo.Credential_Name) && appCredentials.ContainsKey(resourceInfo.Credential_Name))
                {
                    if (canManage)
                    {
                        credNameElem = new A(Pages.Credentials.EditSecureCredentialsPage.BuildUrl(appCredentials[resourceInfo.Credential_Name].Credential_Id), resourceInfo.Credential_Name).ToModalLink(table);
                    }
                    else
                    {
                        credNameElem = new SimpleHtml.Span(resourceInfo.Credential_Name);
                    }

                    // Marks the credential as already shown so the loop below doesn't list it a
                    // second time.
                    usedOtherCredentials.Add(resourceInfo.Credential_Name);
                }

                var description = new object[] { "⚙ ", resourceNameElem, "(", ExtensionsManager.GetComponent(resource.GetType()).Name, ": ", credNameElem, ")" };

                table.AddRow(
                    new AhTableCell(description) { ColumnSpan = 2 },
                    new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteSecureResource, resourceInfo.SecureResource_Id), "Are you sure you want to delete this resource?\n\nThis may cause errors in scripts or other things that use this resource.")
                    {
                        Visible = canManage,
                        UpdateOnClose = table
                    }
                );
            }
        }

        // Lists this application's credentials that no generic resource row showed; credentials
        // named only on Git, CI, Docker or issue-tracker rows still appear here.
        foreach (var credential in appCredentials.Where(c => !usedOtherCredentials.Contains(c.Key)).Select(c => c.Value))
        {
            var credentialInfo = credential;
            SecureCredentials? credentials = null;
            try
            {
                credentials = Persistence.DeserializeFromPersistedObjectXml<SecureCredentials>(credentialInfo.Configuration_Xml, true);
            }
            catch (Exception ex)
            {
                // An unreadable credential gets an "Unknown" error row with the exception as
                // tooltip, and its delete button stays available to managers.
                table.AddRow(
                    new InfoBlock("Unknown") { Title = ex.Message, BlockType = InfoBlockType.Error },
                    credentialInfo.Credential_Name,
                    new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteSecureCredentials, credentialInfo.Credential_Id), "Are you sure you want to delete these credentials?\n\nThis may cause errors in scripts or other things that use this resource.")
                    {
                        Visible = canManage,
                        UpdateOnClose = table
                    }
                );
                continue;
            }

            Element credNameElem;
            if (canManage)
            {
                credNameElem = new A(Pages.Credentials.EditSecureCredentialsPage.BuildUrl(credentialInfo.Credential_Id), credentialInfo.Credential_Name).ToModalLink(table);
            }
            else
            {
                credNameElem = new SimpleHtml.Span(credentialInfo.Credential_Name);
            }

            // The lock symbol marks credential rows, against the gear on resource rows; the
            // component name and the credential's own description follow.
            var description = new object[] { "🔐 ", credNameElem, " (", ExtensionsManager.GetComponent(credentials.GetType()).Name, ": ", credentials.GetDescription(), ")" };

            table.AddRow(
                new AhTableCell(description) { ColumnSpan = 2 },
                new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteSecureCredentials, credentialInfo.Credential_Id), "Are you sure you want to delete this credential?\n\nThis may cause errors in scripts or other things that use this credential.")
                {
                    Visible = canManage,
                    UpdateOnClose = table
                }
            );
        }

        // Spans all three columns; appears only when there are neither resources nor leftover
        // credentials.
        if (table.Body.Rows.Count == 0)
            table.AddRow(new AhTableCell("This application has no connections.") { ColumnSpan = 3 });

        return table;
    }

    /// <summary>
    /// AJAX entry point for deleting a resource row; the privilege check runs inside the method
    /// before the delete, as ForceManualTaskValidation requires.
    /// </summary>
    [AjaxMethod, ForceManualTaskValidation]
    private static void DeleteSecureResource(int id)
    {
        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, applicationId: Data.DB.Credentials_GetCredential(id)?.Application_Id);
        Data.DB.SecureResources_DeleteSecureResource(id);
    }
    /// <summary>
    /// Requires the connections-management task, scoped to the credential's application; if the
    /// credential is not found, the application ID passed is null.
    /// </summary>
    [AjaxMethod, ForceManualTaskValidation]
    private static void DeleteSecureCredentials(int id)
    {
        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Connections_ManageConnections, applicationId: Data.DB.Credentials_GetCredential(id)?.Application_Id);
        Data.DB.Credentials_DeleteCredential(id);
    }

    /// <summary>
    /// Adds the page stylesheet that styles the wrapper and its "left" and "right" columns.
    /// </summary>
    protected override void AddSideBySideResources() 
        => this.IncludeClientResource(new StylesheetResource("/pages/applications/settings/applicationallsettingspage.cs.css"));
}
