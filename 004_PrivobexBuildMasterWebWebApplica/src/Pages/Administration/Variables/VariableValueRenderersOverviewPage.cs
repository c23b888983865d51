/*
 * Lists legacy variable value renderers, filtered by search, scope and count values taken from
 * query arguments. CreateChildControlsAsync builds the filter controls and an empty table, then
 * registers them with a SimpleFilter under the same names as the query arguments. It loads all
 * renderers, then filters, sorts and trims them in memory, and adds one row per renderer with edit
 * and delete links. Access requires the Variables_ManageGlobalVariables task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tr = Privobex.Web.Controls.SimpleHtml.Tr;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Variables
{
    [PageTitle("Legacy Variable Value Renderers")]
    [CanonicalUrl("/administration/variables/value-renderers")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Variables_ManageGlobalVariables)]
    internal sealed class VariableValueRenderersOverviewPage : BuildMasterSimplePage
    {
        /// <summary>
        /// The value is parsed by AH.ParseInt. When that yields null, Take falls back to
        /// int.MaxValue, so all matches are shown.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }
        /// <summary>
        /// The search term is matched case-insensitively as a substring of Variable_Name. An empty
        /// term applies no name filter.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string SearchTerm { get; set; }
        /// <summary>
        /// An empty value selects system renderers, and "any" in any case selects all of them.
        /// "App" in exact case selects application or group renderers, and any other value lets
        /// every renderer through.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Scope { get; set; }

        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<VariableValueRenderersOverviewPage>();
        }

        protected override async Task CreateChildControlsAsync()
        {
            var scopes = Enum.GetValues(typeof(BuildMasterVariableScope))
                .Cast<BuildMasterVariableScope>()
                .ToDictionary(t => t.ToString(), t => t.ToString());

            // These option values are exactly the Scope values tested in the filter lambda below.
            var ddlBuildMasterVariableScope = new Select(
                new Option("System", ""),
                new Option("Any", "any"),
                new Option("Application/Group", "App"));

            // Each numeric option uses its text as its value, while "all" is the unlimited choice.
            var ddlCount = new Select(
                from n in new[] { 25, 50, 100, 250, 500, 1000 }
                select new Option(n.ToString()),
                new Option("all", "all"));

            var ctlSearch = new AhTextInput();

            var tblRenderers =
                new StyledTable(
                    new StyledTableHeaderRow(
                        "Variable",
                        "Scope",
                        "Render Text",
                        new StyledTableHeaderCell()
                    )
                );

            this.HeadContent.Add(
                new SimpleFilter(tblRenderers)
                {
                    { "Count", ddlCount },
                    { "Scope", ddlBuildMasterVariableScope },
                    { "SearchTerm", ctlSearch }
                }
            );

            var count = AH.ParseInt(this.Count);

            List<VariableValueRenderers_Extended> renderers;
            var list = await DB.VariableValueRenderers_GetVariableValueRenderersAsync();
            // Filtering runs before sorting and Take, so Count limits matching renderers, not
            // loaded ones. For example, if 300 renderers are loaded, 120 match and Count=100, the
            // first 100 matches by name are kept.
            renderers = list
                .Where(
                    v =>
                    {
                        // The name test runs before the scope tests, so it applies whatever scope
                        // is chosen.
                        if (!string.IsNullOrEmpty(SearchTerm) && v.Variable_Name.IndexOf(SearchTerm, StringComparison.OrdinalIgnoreCase) < 0)
                            return false;

                        if (string.Equals(Scope, "any", StringComparison.OrdinalIgnoreCase))
                            return true;
                        // A system renderer is one with neither an application group id nor an
                        // application id.
                        if (string.IsNullOrEmpty(Scope))
                            return (v.ApplicationGroup_Id ?? v.Application_Id) == null;
                        // Either id being set marks an application or group renderer. The order of
                        // the ?? operands does not change this test.
                        if (Scope == "App")
                            return (v.Application_Id ?? v.ApplicationGroup_Id) != null;

                        return true;
                    }
                )
                .OrderBy(m => m.Variable_Name)
                .Take(count ?? int.MaxValue)
                .ToList();

            foreach (var renderer in renderers)
            {
                // The scope column falls back from application name to group name to "System",
                // mirroring how the scope filter classifies renderers.
                tblRenderers.Rows.Add(
                    new StyledTableRow(
                        new ModalHyperLink(EditVariableValueRendererPage.BuildUrl(renderer.VariableValueRenderer_Id), renderer.Variable_Name),
                        renderer.Application_Name ?? renderer.ApplicationGroup_Name ?? "System",
                        GetRenderText(renderer),
                        new ActionButtonContainer(
                            new SmallDeleteButton
                            {
                                Href = DeleteVariableValueRendererPage.BuildUrl(renderer.VariableValueRenderer_Id),
                            }
                        )
                    )
                );
            }

            // The empty-state row is added after the loop only when no renderer survived the
            // filters and the count limit.
            if (renderers.Count == 0)
            {
                tblRenderers.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell("There are no value renderers configured.") { ColumnSpan = 3 }
                    )
                );
            }

            this.MainContent.Add(
                new SimpleAdministrationBanner(
                    "Variable Value Renderers",
                    new BannerSection(
                        "Search:",
                        new Div(ctlSearch) { Class = "search-container" }
                    ),
                    new BannerSection(
                        "Scope:",
                        ddlBuildMasterVariableScope
                    ),
                    new BannerSection(
                        "Count:",
                        ddlCount
                    )
                ),
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Variables", SystemVariablesOverviewPage.BuildUrl()),
                        new Tab("Value Renderers", BuildUrl(), selected: true)
                    ),
                    new InfoBox(
                        new P(
                            "Variable value renderers are a legacy feature, and have been replaced by similar features inside of Release Templates. They are used to control or modify how a specific variable's value is rendered on an ",
                            "overview page. Visit our ",
                            new A("Value Renderers documentation")
                            {
                                Href = "https://docs.example/buildmaster/administration/value-renderers?utm_source=buildmaster&utm_medium=valuerenderer&utm_campaign=bminternal6"
                            },
                            " for more information and use-cases. "
                        )
                    ),
                    tblRenderers,
                    new ActionButtonContainer(
                       new OpenModalButtonLink(EditVariableValueRendererPage.BuildUrl(), "Create Value Renderer")
                    )
                )
            );
        }

        /// <summary>
        /// Wraps the raw render text in a Pre element with the code-wrap class, so its line breaks
        /// and spacing are preserved in the table cell.
        /// </summary>
        private static object GetRenderText(VariableValueRenderers_Extended v)
        {
            return new Div(
                new Pre(v.Render_Text) { Class = "code-wrap" }
            );
        }
    }
}
