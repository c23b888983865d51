/*
 * Builds the Variables tab of an application's settings, listing every variable that applies to
 * the application, along with template-prompted names and value renderers that have no matching
 * variable. The page loads the application's value renderers and passes them to the nested summary
 * control. The summary gathers application- and group-scoped variables, prompted template
 * variables and leftover renderers into one table. Each variable's displayed value comes from the
 * renderer set, which hides sensitive values, applies a matching render expression, or shows the
 * raw value. Rows link to modal editors that refresh the summary element when closed, and deletes
 * go through an AJAX handler that checks permissions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Variables;
using Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates;
using Privobex.BuildMaster.Web.WebApplication.Pages.Variables;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.Handlers;
using Privobex.Security;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Applications;
using BMPageFree = Privobex.BuildMaster.Web.WebApplication.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings
{
    [CanonicalUrl("/settings/variables")]
    [PageTitle("Variables")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
    internal sealed class ApplicationVariablesPage : BuildMasterSimplePage, BMPageFree.IApplicationHandler
    {
        /// <summary>
        /// Hides the inherited member with this page's own ApplicationId; every query, URL and
        /// child control on the page reads this value.
        /// </summary>
        public new ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// Delegates to the base URL builder with the application id, so links to this page carry
        /// the application route value.
        /// </summary>
        public static string BuildUrl(int applicationId)
        {
            return BuildUrlBase<ApplicationVariablesPage>(applicationId);
        }

        /// <summary>
        /// Composes the page from the application banner, the settings tabs with Variables
        /// selected, and the variable summary, which is built asynchronously with the application's
        /// renderers.
        /// </summary>
        protected async override Task CreateChildControlsAsync()
        {
            var renderData = new List<VariableValueRenderers_Extended>();

            var renderTable = new StyledTable(
                new StyledTableHeaderRow(
                    "Variable",
                    "Render Text",
                    new StyledTableHeaderCell()
                )
            );

            foreach (var r in renderData)
            {
                renderTable.Rows.Add(
                    new StyledTableRow(
                        new ModalHyperLink(r.Variable_Name)
                        {
                            Href = EditVariableValueRendererPage.BuildUrl(r.VariableValueRenderer_Id, applicationId: this.ApplicationId)
                        },
                        GetRenderText(r),
                        new ActionButtonContainer(
                            new SmallDeleteButton
                            {
                                Href = DeleteVariableValueRendererPage.BuildUrl(r.VariableValueRenderer_Id)
                            }
                        )
                    )
                );
            }

            if (renderData.Count == 0)
            {
                renderTable.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell("There are no value renderers configured for this application.")
                        {
                            ColumnSpan = 3
                        }
                    )
                );
            }

            // Loads the renderer rules for this application; the overload taking an application
            // throws ArgumentNullException if the cache returns no application for the id.
            var renderers = VariableValueRenderers.CreateForApplication(this.ApplicationId);

            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId, Title),
                new ContentContainer(
                    new ApplicationSettingsTabs(ApplicationSettingsTabs.SelectedTab.Variables, this.ApplicationId),
                    new Div(await VariableSummary62.CreateAsync(this.ApplicationId, renderers))
                )
            );
        }

        /// <summary>
        /// Wraps a renderer's expression text in a pre element with the code-wrap class so long
        /// expressions wrap inside the cell.
        /// </summary>
        private static object GetRenderText(VariableValueRenderers_Extended v)
        {
            return new Div(new Pre(v.Render_Text) { Class = "code-wrap" });
        }

        /// <summary>
        /// Div subclass holding the variables table; instances come only from CreateAsync, which
        /// fills the table before returning.
        /// </summary>
        private sealed class VariableSummary62 : Div
        {
            public static async Task<VariableSummary62> CreateAsync(ApplicationId applicationId, VariableValueRenderers renderers)
            {
                // The context carries only the application id; group membership is read from it
                // below when filtering group-scoped variables.
                var context = new SimpleBuildMasterContext(applicationId: applicationId);
                // The group chain is built once from all application groups and reused for every
                // variable's descendant check.
                var appGroups = new ApplicationGroupChain(DB.Context.Default.ApplicationGroups_GetApplicationGroups());

                List<PromptedVariableInfo> promptedVariables;
                // The raft source is disposed as soon as the template items have been read and
                // turned into a list.
                using (var templatesDirectory = new RaftItemSource())
                {
                    var templateErrors = await templatesDirectory.GetItemsAsync(applicationId, Privobex.Extensibility.RaftRepositories.RaftItemType.Templates)
                        .ConfigureAwait(false);

                    // Templates that fail to load are skipped; each variable of every valid
                    // template becomes one PromptedVariableInfo, so a name prompted by two
                    // templates appears twice.
                    promptedVariables = templateErrors
                        .Select(item => new
                        {
                            item,
                            templatelr = ReleaseTemplate.LoadFromRaftItem(item)
                        })
                        .Where(a => a.templatelr.Valid)
                        .Select(a => new
                        {
                            a,
                            template = a.templatelr.ReleaseTemplate
                        })
                        .SelectMany(a => a.template.TemplateVariables, (a, v) => new PromptedVariableInfo(a.a.templatelr, v))
                        .ToList();
                }

                // The same permission result gates both the add links in the heading and the
                // per-row edit and delete controls.
                var canEdit = Util.Variables.UserCanManage(context);

                // Add links need manage permission and, when infrastructure sync is enabled, a
                // context scoped to an application group, application or deployable.
                bool showAddLinks = canEdit && (!BuildMasterConfig.InfrastructureSync.Enabled || context.ApplicationGroupId != null || context.ApplicationId != null || context.DeployableId != null);
                var variables = (await DB.Variables_GetVariablesAsync())
                    .Select(v => new BuildMasterVariable(v))
                    .Where(v =>
                    {
                        // Keeps variables scoped to this application, plus group-scoped ones when
                        // the context has a group; everything else, including global variables, is
                        // dropped.
                        if (v.Scope.HasFlag(BuildMasterVariableScope.Application) && v.ApplicationId == applicationId)
                            return true;

                        if (v.Scope.HasFlag(BuildMasterVariableScope.ApplicationGroup))
                        {
                            if (context.ApplicationGroupId is int appGroupId)
                            {
                                // A variable on the context's own group is kept outright; on
                                // another group, the chain's IsDescendantOfGroup check decides,
                                // with the variable's group as the first argument and the
                                // context's group as the second.
                                if (appGroupId != v.ApplicationGroupId)
                                    return appGroups.IsDescendantOfGroup(v.ApplicationGroupId.Value, context.ApplicationGroupId.Value);
                                else
                                    return true;
                            }
                        }

                        return false;
                    })
                    .OrderBy(v => v.Name.ToString())
                    .ToList();

                var tblVariables = new StyledTable();

                var summary = new VariableSummary62(tblVariables, context, showAddLinks);

                // A null renderer set yields an empty set, so the removals and the
                // leftover-renderer loop below still run.
                var unusedRenderers = renderers?.Renderers.ToHashSet() ?? new HashSet<VariableValueRenderer>();
                var unusedTemplateVariables = promptedVariables.ToHashSet();

                foreach (var variable in variables)
                {
                    // Each listed variable removes renderers and prompted entries with the same
                    // name, so what remains afterwards belongs only to names with no defined
                    // variable in scope.
                    unusedRenderers.RemoveWhere(r => variable.Name.Equals(r.VariableName));
                    unusedTemplateVariables.RemoveWhere(t => variable.Name.Equals(t.VariableName));

                    // Values are rendered one variable at a time, awaiting each before building
                    // its row.
                    var renderResult = await GetRenderResultAsync(variable, context, renderers);

                    var row = CreateRow(variable, summary, showAddLinks, renderResult.Control, renderResult.HelpText);
                    tblVariables.Rows.Add(row);
                }

                foreach (var unusedPromptedVariable in unusedTemplateVariables)
                {
                    // A prompted name also claims a renderer with the same name, so such a
                    // renderer shows through the prompted row rather than as its own row; prompted
                    // entries whose name failed to parse claim nothing.
                    unusedRenderers.RemoveWhere(r => unusedPromptedVariable.VariableName != null && unusedPromptedVariable.VariableName.Name == r.VariableName.Name);

                    var rows = tblVariables.Rows;
                    rows.Add(new StyledTableRow(
                        new ModalHyperLink((object)unusedPromptedVariable.VariableName ?? InfoBlock.Error(unusedPromptedVariable.PrefixedVariableName))
                        {
                            Href = PromptedVariableInfoPage.BuildUrl(applicationId, unusedPromptedVariable.TemplateId, unusedPromptedVariable.PrefixedVariableName)
                        },
                        new I("prompted by ", new A(ReleaseTemplateOverviewPage.BuildUrl(applicationId, unusedPromptedVariable.TemplateId), unusedPromptedVariable.TemplateName), " release template") { Class = "prompted" },
                        new StyledTableCell(" ")
                    ));
                }

                // Renderers still left match neither a variable nor a prompted name; each gets a
                // row linking to its info page and a delete button.
                foreach (var r in unusedRenderers)
                {
                    tblVariables.Rows.Add(
                        new StyledTableRow(
                            new ModalHyperLink(RendererVariableInfoPage.BuildUrl(r.Id), r.VariableName.ToString()),
                            new I("automatically added to builds or releases")
                            {
                                Class = "automatic"
                            },
                            new ActionButtonContainer
                            (
                                new SmallDeleteButton()
                                {
                                    Href = DeleteVariableValueRendererPage.BuildUrl(r.Id)
                                }
                            )
                        )
                    );
                }

                // The empty message appears only when all three sources are empty, and mentions
                // the add link only when that link is visible.
                if (variables.Count == 0 && unusedRenderers.Count == 0 && unusedTemplateVariables.Count == 0)
                {
                    tblVariables.Rows.Add(
                        new StyledTableRow(
                            "There are no variables defined at the current scope. " +
                            (
                                showAddLinks ?
                                "Use the \"add\" link in the upper-right corner of this box to add one." :
                                ""
                            )
                        )
                    );
                }

                return summary;
            }

            /// <summary>
            /// A fixed, required element id lets the modal links with UpdateOnClose set to this
            /// control refresh the summary after an edit, add or bulk edit.
            /// </summary>
            private VariableSummary62(StyledTable tblVariables, IBuildMasterContext context, bool showAddLinks)
            {
                this.ID = "variable-summary";
                this.IsIdRequired = true;
                this.Classes.Add("variable-summary-62");
                this.Controls.Add(
                    new TitledContainer
                    (
                        new TitledContainerHeading("Variables", new Div(new ModalHyperLink(EditJsonVariablesPage.BuildUrl(context), "bulk edit") { UpdateOnClose = this }, " | ", new ModalHyperLink(CreateOrEditVariablePage.BuildUrl(context), "add") { UpdateOnClose = this }) { Visible = showAddLinks }),
                        tblVariables
                    )
                );
            }

            /// <summary>
            /// Without a renderer set, a sensitive variable shows "(hidden)" and an empty value
            /// shows "(empty)"; no help text is attached.
            /// </summary>
            private static async ValueTask<VariableValueRenderers.Result> GetRenderResultAsync(BuildMasterVariable variable, IBuildMasterContext context, VariableValueRenderers? renderers)
            {
                if (renderers != null)
                {
                    return await renderers.EvaluateAsync(context, variable);
                }
                else
                {
                    var text = variable.Sensitive ? "(hidden)" : AH.CoalesceString(variable.UnprocessedValue, "(empty)");
                    return new VariableValueRenderers.Result(new Span(text), null);
                }
            }

            private static StyledTableRow CreateRow(BuildMasterVariable variable, VariableSummary62 parent, bool canEdit, ISimpleControl value, string? helpText)
            {
                // Edit and delete controls appear only for users who can manage, on single-scope,
                // non-global variables; for a global variable the name is plain text and a
                // disabled icon replaces delete.
                var showActionButtons = canEdit && !variable.HasMultipleScopes && variable.Scope != BuildMasterVariableScope.Global;

                var row = new StyledTableRow();

                // Both the plain name and the edit link are added, with opposite visibility, so
                // exactly one renders.
                row.Cells.Add(
                    new StyledTableCell(
                        new Span(variable.Name) { Visible = !showActionButtons },
                        new ModalHyperLink(CreateOrEditVariablePage.BuildUrl(variable.Id), variable.Name.ToString()) { Visible = showActionButtons, UpdateOnClose = parent }
                    )
                );
                row.Cells.Add(
                    new StyledTableCell(value)
                    {
                        Class = "fixed-width"
                    }
                );

                // The delete button posts the variable id to DeleteVariable after the
                // confirmation, then refreshes the summary.
                var deleteButton = new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteVariable, (int)variable.Id),
                    "Deleting a variable may affect plan executions. Are you sure you want to delete this variable?")
                {
                    Visible = showActionButtons,
                    UpdateOnClose = parent
                };
                var disabledIcon = new Span
                {
                    Class = "icon delete disabled"
                };
                // The tooltip explains why the action is unavailable, pointing to the main
                // Variables page.
                disabledIcon.Attributes.Add("title", "This variable value cannot be edited or deleted because either your account does not have permission or it has multiple scopes. Visit the Variables page to delete it.");
                disabledIcon.Visible = !showActionButtons;

                row.Cells.Add(
                    new StyledTableCell(
                        new ActionButtonContainer(
                            deleteButton,
                            disabledIcon
                        )
                    )
                );
                return row;
            }

            /// <summary>
            /// Looks the variable up again by id; an id that no longer exists returns silently, and
            /// the permission check runs before the delete so a refused user leaves the row in
            /// place.
            /// </summary>
            [Privobex.Web.Handlers.AjaxMethod, ForceManualTaskValidation]
            private static void DeleteVariable(int variableId)
            {
                var v = DB.Variables_GetVariable(variableId);
                if (v == null) return;

                Util.Variables.ValidateManagePermissions(v);

                DB.Variables_DeleteVariable(variableId);

            }

            /// <summary>
            /// Describes one variable that a release template prompts for, tied to the template it
            /// came from.
            /// </summary>
            private sealed class PromptedVariableInfo
            {
                private readonly ReleaseTemplateLoadResults templatelr;
                public PromptedVariableInfo(ReleaseTemplateLoadResults tlr, TemplateVariable v)
                {
                    this.templatelr = tlr;
                    // Names without a type sigil get "$": "Version" becomes "$Version", while
                    // "@Servers" and "%Map" are kept as they are.
                    this.PrefixedVariableName = EnsurePrefix(v.Name);
                    // May be null when the prefixed text is not a valid runtime name; callers
                    // check for that before reading the name.
                    this.VariableName = RuntimeVariableName.TryParse(this.PrefixedVariableName);
                }
                public string PrefixedVariableName { get; }
                public RuntimeVariableName? VariableName { get; }
                public string TemplateName => templatelr.ReleaseTemplate.Name;
                public RaftItemId TemplateId => templatelr.RaftItemId;
                private static string EnsurePrefix(string v) => (v.StartsWith("@") || v.StartsWith("%") || v.StartsWith("$")) ? v : "$" + v;
            }
        }

        /// <summary>
        /// Maps runtime variable names to at most one renderer each, and evaluates a variable's
        /// display value against that map.
        /// </summary>
        private sealed class VariableValueRenderers
        {
            private readonly IDictionary<RuntimeVariableName, VariableValueRenderer> renderers;

            private VariableValueRenderers(IDictionary<RuntimeVariableName, VariableValueRenderer> renderers)
            {
                this.renderers = renderers;
            }

            public static VariableValueRenderers Create(IEnumerable<VariableValueRenderer> renderers)
            {
                if (renderers == null)
                    throw new ArgumentNullException(nameof(renderers));

                var dictionary = new Dictionary<RuntimeVariableName, VariableValueRenderer>();
                foreach (var renderer in renderers)
                {
                    // The first renderer seen for a name wins and later duplicates are ignored,
                    // which is why callers order the input by precedence.
                    if (!dictionary.ContainsKey(renderer.VariableName))
                        dictionary.Add(renderer.VariableName, renderer);
                }

                return new VariableValueRenderers(dictionary);
            }
            public static VariableValueRenderers CreateForApplication(ApplicationId applicationId)
            {
                var application = ApplicationCache.GetApplication(applicationId);
                return CreateForApplication(application);
            }
            public static VariableValueRenderers CreateForApplication(Applications_Extended application)
            {
                if (application == null)
                    throw new ArgumentNullException(nameof(application));

                var renderers = DB.Context.Default.VariableValueRenderers_GetVariableValueRenderers();
                var appGroups = new ApplicationGroupChain(DB.Context.Default.ApplicationGroups_GetApplicationGroups());

                // Drops renderers bound to a different application; keeps those with no group; a
                // group-bound renderer is kept only if the application has a group and the chain's
                // descendant check passes.
                bool filterFn(VariableValueRenderers_Extended r)
                {
                    if (r.Application_Id != null && r.Application_Id != application.Application_Id)
                        return false;

                    if (r.ApplicationGroup_Id == null)
                        return true;

                    return application.ApplicationGroup_Id != null && appGroups.IsDescendantOfGroup(r.ApplicationGroup_Id.Value, application.ApplicationGroup_Id.Value);
                }

                // Names that fail to parse are discarded. Ordering puts application-bound
                // renderers first (0), then group-bound (1), then the rest (2); a name defined at
                // both application and group level therefore keeps the application's renderer.
                var clientRenderers = renderers
                    .Where(filterFn)
                    .Select(r => new { r, parsedName = RuntimeVariableName.TryParse(r.Variable_Name) })
                    .Where(a => a.parsedName != null)
                    .OrderBy(a => a.r.Application_Id != null ? 0 : a.r.ApplicationGroup_Id != null ? 1 : 2)
                    .Select(a => new VariableValueRenderer(a.parsedName, a.r));

                return Create(clientRenderers);
            }

            public IEnumerable<VariableValueRenderer> Renderers => this.renderers.Values;

            public readonly struct Result
            {
                public Result(ISimpleControl control, string? helpText)
                {
                    this.Control = control;
                    this.HelpText = helpText;
                }
                public ISimpleControl Control { get; }
                public string? HelpText { get; }
            }
            /// <summary>
            /// An empty input returns an empty array; otherwise results come back in input order,
            /// each evaluated in sequence.
            /// </summary>
            public async ValueTask<IReadOnlyList<Result>> EvaluateAsync<TVar>(IBuildMasterContext bmContext, IReadOnlyList<TVar> variables) where TVar : IVariableData
            {
                if (variables.Count == 0)
                {
                    return new Result[0];
                }

                var results = new List<Result>(variables.Count);
                foreach (var v in variables)
                {
                    results.Add(await this.EvaluateAsync(bmContext, v).ConfigureAwait(false));
                }

                return results;
            }
            public ValueTask<Result> EvaluateAsync(IBuildMasterContext bmContext, IVariableData v)
            {
                // The stored type code becomes the name sigil: "S" gives "$", "V" gives "@", any
                // other code "%"; a "V" row named "Servers" is looked up as "@Servers".
                var typePrefix = TypeCodeToPrefix(v.ValueType_Code);
                // The stored value bytes are decoded as UTF-8 before evaluation.
                return this.EvaluateAsync(bmContext, RuntimeVariableName.Parse($"{typePrefix}{v.Variable_Name}"), PrivobexLib.UTF8Encoding.GetString(v.Variable_Value), (bool)v.Sensitive_Indicator);
            }
            public ValueTask<Result> EvaluateAsync(IBuildMasterContext bmContext, BuildMasterVariable v)
            {
                return this.EvaluateAsync(bmContext, v.Name, v.UnprocessedValue, v.Sensitive);
            }

            /// <summary>
            /// Sensitivity is checked first, so a sensitive value never reaches a render expression
            /// and its help text says why it is hidden.
            /// </summary>
            private async ValueTask<Result> EvaluateAsync(IBuildMasterContext bmContext, RuntimeVariableName name, string value, bool sensitive)
            {
                if (sensitive)
                {
                    return new Result(new I("(hidden)"), "This variable is marked sensitive, therefore its value is hidden from overview pages.");
                }
                else if (this.renderers.TryGetValue(name, out var renderer))
                {
                    try
                    {
                        // The expression sees the raw value only as a single instance-scoped
                        // variable named "Value", alongside the page context.
                        var context = new BuildMasterVariableEvaluationContext(
                            bmContext,
                            new[] { new BuildMasterVariable("Value", value, BuildMasterVariableScope.Instance, false) }
                        );
                        var result = await ProcessedString.Parse(renderer.RenderExpression)
                            .EvaluateValueAsync(context);

                        // The help text repeats the original value so the rendered form can be
                        // compared with it.
                        return new Result(new LiteralHtml(result.ToString(), false), $"This variable has a custom value renderer, the original value is: {value}");
                    }
                    catch (Exception ex)
                    {
                        // Any exception from parsing or evaluating the expression is caught; the
                        // raw value is shown in a non-solid error block with the exception message
                        // as help text.
                        return new Result(new InfoBlock(value)
                        {
                            BlockType = InfoBlockType.Error,
                            Solid = false
                        }, "There was an error rendering this variable's value: " + ex.Message);
                    }
                }
                else
                {
                    // No renderer for this name: the raw value is shown and no help text is
                    // attached.
                    return new Result(new LiteralHtml(value, true), null);
                }
            }
            private static char TypeCodeToPrefix(string code)
            {
                return code switch
                {
                    "S" => '$',
                    "V" => '@',
                    _ => '%',
                };
            }
        }
        /// <summary>
        /// Pairs a parsed variable name with its renderer row, reading the expression and id
        /// straight from that row.
        /// </summary>
        private sealed class VariableValueRenderer
        {
            private readonly VariableValueRenderers_Extended rendererData;
            public VariableValueRenderer(RuntimeVariableName name, VariableValueRenderers_Extended data)
            {
                this.VariableName = name;
                this.rendererData = data;
            }

            public RuntimeVariableName VariableName { get; }
            public string RenderExpression => this.rendererData.Render_Text;
            public int Id => this.rendererData.VariableValueRenderer_Id;
        }
    }
}
