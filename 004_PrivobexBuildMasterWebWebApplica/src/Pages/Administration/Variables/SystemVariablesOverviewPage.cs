/*
 * Renders the administration list of variables, either system-wide or for one application,
 * selected by whether ApplicationId is global. CreateChildControls builds the banner and filter
 * selects, then CanonicalVariables reads every variable from the database, filters it in memory by
 * the query-string values Count, Scope and SearchTerm, and fills a four-column table. In the
 * application view it also appends the template variables of the application's valid pipelines as
 * "prompted" rows. Row links, delete buttons and the add button refresh the same box when their
 * modal or action closes, and deletion runs through the DeleteVariable ajax method.
 */
using System.Collections.Concurrent;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Pages.Variables;
using Privobex.ExecutionEngine;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tables = Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Variables;

[CanonicalUrl("/administration/variables")]
[PageTitle("System Variables")]
internal sealed partial class SystemVariablesOverviewPage : BuildMasterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument(IsOptional = true)]
    public string? Count { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? SearchTerm { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? Scope { get; set; }
    [IdQueryStringArgument(IsOptional = true)]
    public ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// Both overloads build this page's URL; the second adds ApplicationId, which switches the page
    /// into the application view.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SystemVariablesOverviewPage>();
    public static string BuildUrl(ApplicationId applicationId) => HttpArgumentProvider.BuildUrl<SystemVariablesOverviewPage>(Arg("ApplicationId", applicationId));

    /// <summary>
    /// The global view checks the privilege with no scope; the application view passes the
    /// application id as the third argument, so the same task is checked against that application.
    /// </summary>
    public void ValidatePrivileges()
    {
        if (this.ApplicationId.IsGlobal)
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Variables_ManageGlobalVariables);
        else
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Variables_ManageGlobalVariables, null, (int?)this.ApplicationId);
    }

    protected override void CreateChildControls()
    {
        // Option values become the Scope query-string value: "System" maps to an empty string
        // (variables with no scope at all), "App" covers both application and group scopes, and
        // "any" disables scope filtering.
        var ctlScope = new Select(
            new Option("System", ""),
            new Option(nameof(BuildMasterVariableScope.Environment), nameof(BuildMasterVariableScope.Environment)),
            new Option("Server Role", nameof(BuildMasterVariableScope.ServerRole)),
            new Option(nameof(BuildMasterVariableScope.Server), nameof(BuildMasterVariableScope.Server)),
            new Option("Application/Group", "App"),
            new Option("Any", "any")
        );
        // Numeric options limit the number of rows; the "all" option supplies no number, so
        // CanonicalVariables applies no limit.
        var ctlCount = new Select(
            from n in new[] { 25, 50, 100, 250, 500, 1000 }
            select new Option(n.ToString()),
            new Option("all", "all")
        );
        var ctlSearch = new AhTextInput();

        // Only the global view gets the search, scope and count controls; the application view's
        // banner has none, which matches the filter in CanonicalVariables ignoring those values
        // there.
        if (this.ApplicationId.IsGlobal)
        {
            this.MainContent.Add(
                new SimpleAdministrationBanner(
                    "System Variables",
                    new BannerSection(
                        "Search:",
                        new Div(ctlSearch) { Class = "search-container" }
                    ),
                    new BannerSection("Scope:", ctlScope),
                    new BannerSection("Count:", ctlCount)
                )
            );
        }
        else
        {
            this.MainContent.Add(new BuildMasterBanner(this.ApplicationId, "Application Variables"));
        }

        this.MainContent.Add(new ContentContainer(CanonicalVariables(ctlCount, ctlScope, ctlSearch)));

        this.IncludeClientResource(PrivobexLibWebCR.inedojq_actionhyperlink);
    }

    private sealed partial class PromptedPipelineVariableInfo
    {
        /// <summary>
        /// Kept so the pipeline name and id can be read after construction.
        /// </summary>
        private readonly PipelineLoadResults pipelinelr;

        public PromptedPipelineVariableInfo(PipelineLoadResults pipelinelr, TemplateVariable v)
        {
            this.pipelinelr = pipelinelr;
            // Template variable names without a sigil are treated as scalars: "Foo" becomes
            // "$Foo", while "@List" or "%Map" stay unchanged.
            this.PrefixedVariableName = EnsurePrefix(v.Name);
            // May be null when the prefixed name does not parse; the table then shows the raw
            // prefixed name as an error block.
            this.VariableName = RuntimeVariableName.TryParse(this.PrefixedVariableName);
        }

        public string PrefixedVariableName { get; }
        public RuntimeVariableName? VariableName { get; }
        public string? TemplateName => this.pipelinelr.Pipeline.Name;
        public RaftItemId PipelineId => this.pipelinelr.PipelineId;

        private static string EnsurePrefix(string v) => (!v.StartsWith("@") && !v.StartsWith("%") && !v.StartsWith("$")) ? $"${v}" : v;
    }

    /// <summary>
    /// Builds the table inside a box that every modal and action in it names as UpdateOnClose, so
    /// the whole list can be refreshed after an edit, add or delete.
    /// </summary>
    private object CanonicalVariables(Select cnt, Select scope, AhTextInput ctlSearch)
    {
        var table = new AhTable(
            new AhTableHeaderRow("Name", "Value", "Scope", ""),
            []
        );
        var box = new Div(new BorderBox(table));

        // The keys match the query-string properties Count, Scope and SearchTerm, tying each
        // control to the argument it sets.
        var filter = new SimpleFilter(box);
        filter.Add("Count", cnt);
        filter.Add("Scope", scope);
        filter.Add("SearchTerm", ctlSearch);
        this.HeadContent.Add(filter);

        var count = AH.ParseInt(this.Count);
        // Null in the global view; also null when the application has no group, in which case the
        // group clause below cannot match because it requires a non-null group id.
        int? applicationGroupId = this.ApplicationId.IsGlobal ? null : ApplicationCache.GetApplication(this.ApplicationId).ApplicationGroup_Id;
        // In the application view this keeps system-level variables, this application's own
        // variables and variables of its application group. It also keeps every server-role,
        // environment or server scoped variable that belongs to no application or group.
        IEnumerable<Tables.Variables> vars = DB.Context.Default.Variables_GetVariables()
            .Where(v => this.ApplicationId.IsGlobal || (v.Application_Id == null && v.ApplicationGroup_Id == null && v.ServerRole_Id == null && v.Environment_Id == null && v.Server_Id == null) || (v.Application_Id != null && (ApplicationId)v.Application_Id == this.ApplicationId) || (v.ApplicationGroup_Id != null && v.ApplicationGroup_Id == applicationGroupId) || (v.Application_Id == null && v.ApplicationGroup_Id == null && (v.ServerRole_Id != null || v.Environment_Id != null || v.Server_Id != null)))
            .Where(v =>
            {
                // Search and scope filters apply only in the global view; in the application view
                // every row from the first filter is kept.
                if (this.ApplicationId.IsNotGlobal)
                    return true;

                if (!string.IsNullOrEmpty(SearchTerm) && v.Variable_Name.IndexOf(SearchTerm, StringComparison.OrdinalIgnoreCase) < 0)
                    return false;

                if (string.Equals(this.Scope, "any", StringComparison.OrdinalIgnoreCase))
                    return true;
                else if (string.IsNullOrEmpty(this.Scope))
                    return v.ApplicationGroup_Id == null && v.Application_Id == null && v.Environment_Id == null && v.ServerRole_Id == null && v.Server_Id == null;

                // Unrecognised scope values fall through to true and show everything that passed
                // the search.
                return this.Scope switch
                {
                    "App" => v.Application_Id != null || v.ApplicationGroup_Id != null,
                    nameof(BuildMasterVariableScope.ServerRole) => v.ServerRole_Id != null,
                    nameof(BuildMasterVariableScope.Environment) => v.Environment_Id != null,
                    nameof(BuildMasterVariableScope.Server) => v.Server_Id != null,
                    _ => true,
                };
            })
            .OrderBy(v => v.Variable_Name);

        // The limit is applied after ordering by name, so Count=50 keeps the first 50 names
        // alphabetically.
        if (count != null)
            vars = vars.Take(count.GetValueOrDefault());

        // Tracks whether any row, stored or prompted, was added, so the placeholder row is shown
        // only for a truly empty table.
        bool empty = true;
        var inheritedVars = new List<RuntimeVariableName>();
        foreach (var v in vars)
        {
            // Collects the names of variables that belong to the current application; prompted
            // pipeline variables with the same name are later styled as overridden.
            if ((ApplicationId)v.Application_Id == this.ApplicationId)
                inheritedVars.Add(new BuildMasterVariable(v).Name);
            empty = false;
            table.AddRow(
                new AhTableRow(
                    new AhTableCell(
                        new ModalHyperLink
                        {
                            Href = ExtensionConfigurationVariable.IsDefined(v.Variable_Name) ? EditExtensionConfigurationVariablePage.BuildUrl(v.Variable_Name, v.Variable_Id, true) : CreateOrEditVariablePage.BuildUrl(v.Variable_Id),
                            InnerText = PrefixedVariableName(v),
                            UpdateOnClose = box,
                            Visible = this.ApplicationId.IsGlobal || this.ApplicationId == (ApplicationId)v.Application_Id
                        },
                        new Span(PrefixedVariableName(v)) { Visible = this.ApplicationId.IsNotGlobal && this.ApplicationId != (ApplicationId)v.Application_Id }
                    ),
                    v.Sensitive_Indicator ? (object)new I("(hidden)") : (string)PrivobexLib.UTF8Encoding.GetString(v.Variable_Value),
                    new InlineButtonContainer(ExpandScopes(v)) { Small = true },
                    new ActionButtonContainer
                    (
                        new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteVariable, v.Variable_Id), "Deleting a variable may affect plan executions. Are you sure you want to delete this variable?")
                        {
                            UpdateOnClose = box,
                            Visible =  this.ApplicationId.IsGlobal || (ApplicationId)v.Application_Id == this.ApplicationId
                        }
                    )
                )
            );
        }

        if (this.ApplicationId.IsNotGlobal)
        {
            // Show prompted pipeline variables.
            using (var s = new RaftItemSource(false))
            {
                // Loads each pipeline item of the application through the cache, drops those whose
                // load is not valid, and flattens the template variables of the rest into one
                // entry per variable.
                var promptedVars = s.GetItems(this.ApplicationId, Privobex.Extensibility.RaftRepositories.RaftItemType.Pipeline)
                    .Select(item => new { item, pipelinelr = PipelineCache.GetPipeline(item.RaftItemId) })
                    .Where(a => a.pipelinelr.Valid)
                    .Select(a => new { bsb = a, pipeline = a.pipelinelr.Pipeline })
                    .SelectMany(a => a.pipeline.TemplateVariables, (a, v) => new PromptedPipelineVariableInfo(a.bsb.pipelinelr, v))
                    .ToList();

                foreach (var pair in promptedVars)
                {
                    empty = false;
                    // A prompted variable is marked overridden when an application-owned variable
                    // with the same parsed name exists.
                    bool isInherited = inheritedVars.Contains(pair.VariableName);
                    table.AddRow(
                        new AhTableRow(
                            new AhTableCell(
                                new Span(pair.VariableName ?? (object)InfoBlock.Error(pair.PrefixedVariableName))
                                {
                                    Class = isInherited ? "overridden" : null,
                                    Title = isInherited ? "This prompted variable is overridden by an application variable." : null,
                                }
                            ),
                            new AhTableCell(new I(["prompted by ", new A(PipelineOverviewPage.BuildUrl(pair.PipelineId, this.ApplicationId), pair.TemplateName), " pipeline"]) { Class = "prompted" }) { ColumnSpan = 2 },
                            new AhTableCell(" ")
                        )
                    );
                }
            }
        }

        if (empty)
        {
            // Spans all four header columns.
            table.AddRow(
                new AhTableRow(
                    new AhTableCell("There are no variables to display in the selected scope.") { ColumnSpan = 4 }
                )
            );
        }

        box.Controls.Add(
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new OpenModalButtonLink()
                    {
                        Href = EditJsonVariablesPage.BuildUrl(),
                        InnerText = "Edit as JSON",
                        UpdateOnClose = box,
                        Class = "button solid grey",
                        Visible = string.IsNullOrEmpty(this.Scope) && this.ApplicationId.IsGlobal
                    }
                ),
                new OpenModalButtonLink()
                {
                    Href = CreateOrEditVariablePage.BuildUrl(null, null, null, null, (int?)this.ApplicationId),
                    InnerText = "Add Variable",
                    UpdateOnClose = box
                }
            )
        );

        return box;

        // Maps the stored value type code to its sigil: "S" gives '$', "V" gives '@', "M" gives
        // '%', anything else '?'. For example, code "V" with name "Targets" shows "@Targets".
        static string PrefixedVariableName(Tables.Variables v)
        {
            char prefix = v.ValueType_Code switch
            {
                "S" => '$',
                "V" => '@',
                "M" => '%',
                _ => '?'
            };

            return $"{prefix}{v.Variable_Name}";
        }
    }

    [AjaxMethod]
    [Privobex.Security.ForceManualTaskValidation]
    private static void DeleteVariable(int id)
    {
        var v = DB.Variables_GetVariable(id);
        if (v is null)
            return;

        Util.Variables.ValidateManagePermissions(v);

        DB.Variables_DeleteVariable(id);
    }

    /// <summary>
    /// Yields one link per scope id that is set, in the order server, environment, server role,
    /// group, application, so a variable with several scope ids gets several buttons. Because it is
    /// an iterator, the database lookups run only when the result is enumerated.
    /// </summary>
    private static IEnumerable<object> ExpandScopes(Tables.Variables v)
    {
        bool global = true;
        if (v.Server_Id != null)
        {
            global = false;
            var serv = DB.Servers_GetServer(v.Server_Id).Servers.First();
            yield return new ServerButtonLink(serv);
        }
        if (v.Environment_Id != null)
        {
            global = false;
            var env = DB.Environments_GetEnvironment(v.Environment_Id).Environments_Extended.First();
            yield return new EnvironmentButtonLink(env);
        }
        if (v.ServerRole_Id != null)
        {
            global = false;
            var role = DB.ServerRoles_GetServerRole(v.ServerRole_Id);
            yield return new ServerRoleButtonLink(role);
        }
        if (v.ApplicationGroup_Id != null)
        {
            global = false;
            var group = DB.ApplicationGroups_GetApplicationGroup(v.ApplicationGroup_Id);
            yield return new ModalHyperLink(EditGroupPage.BuildUrl(group.ApplicationGroup_Id), "Group: " + group.ApplicationGroup_Name);
        }
        if (v.Application_Id != null)
        {
            global = false;
            var app = ApplicationCache.GetApplication(v.Application_Id.Value);
            yield return new A(ApplicationOverviewPage.BuildUrl(app.Application_Id), "App: " + app.Application_Name);
        }

        // Only a variable with none of the five ids set is labelled "Global".
        if (global)
            yield return new Span("Global");
    }

    /// <summary>
    /// Adds the page-specific stylesheet, which supplies styles such as the "overridden" and
    /// "prompted" classes used above.
    /// </summary>
    protected override void AddSideBySideResources() => this.IncludeClientResource(new StylesheetResource("/pages/variables/systemvariablesoverviewpage.cs.css"));
}
