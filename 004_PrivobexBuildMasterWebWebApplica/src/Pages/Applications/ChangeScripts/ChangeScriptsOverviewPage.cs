/*
 * Renders a per-application list of SQL change scripts with dropdown filters for row count,
 * release, status and group. CreateChildControls checks the view privilege, loads the application,
 * its scripts and its releases, then passes the query-string values to GetChangeScriptsTable. That
 * method filters, sorts and truncates the loaded scripts and picks each row's links from three
 * privilege checks. The same select controls are registered with a SimpleFilter in the page head
 * and shown in the navigation banner. A client script binds stupidtable column sorting to the
 * rendered table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Resources;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.Handlers;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Databases;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tables = Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts
{
    /// <summary>
    /// Page served at the change-scripts URL and listed under the configuration and databases
    /// category; the four optional query-string properties below drive the filtering.
    /// </summary>
    [CanonicalUrl("/change-scripts")]
    [ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.ConfigurationAndDatabases)]
    internal sealed class ChangeScriptsOverviewPage : BuildMasterSimplePage, IApplicationHandler, IHttpAsyncHandler, IPrivilegesValidator
    {
        /// <summary>
        /// Casts the raw integer to ApplicationId; the SQL Scripts tab below calls this with
        /// ApplicationId.Id to link back to this page.
        /// </summary>
        public static string BuildUrl(int applicationId)
        {
            return BuildUrlBase<ChangeScriptsOverviewPage>((ApplicationId)applicationId);
        }

        public ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// "all" removes the row limit. Any other value goes through AH.ParseInt, and when that
        /// yields null the limit falls back to 25, as it does when the argument is absent.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }

        /// <summary>
        /// Null or empty means any release; otherwise it must equal a script's Release_Number
        /// exactly.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string ReleaseNumber { get; set; }

        /// <summary>
        /// Defaults to "active". Only "active", "inactive" and "any" match in
        /// GetChangeScriptsTable; any other value filters out every script and leaves only the
        /// empty-table message.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; } = "active";

        /// <summary>
        /// Null or empty means any group; otherwise it must equal a script's Group_Name exactly.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Group { get; set; }

        protected override void CreateChildControls()
        {
            var task = BuildMasterSecuredTask.DatabaseChangeScripts_ViewChangeScripts;
            // The privilege check runs before any database read. On failure the page shows only
            // the banner and a message, and Title has not been set yet.
            if (!WebUserContext.CanPerformTask(task, applicationId: this.ApplicationId))
            {
                this.MainContent.Add(
                    new ApplicationNavigationBanner(this.ApplicationId, this.Title),
                    new ContentContainer(InfoBox.Info(new P("You do not have the SqlScripts_ViewContents privilege for this application.")))
                );
                return;
            }

            var application = DB.Applications_GetApplication(this.ApplicationId);
            var applicationName = application.Application_Name;

            this.Title = applicationName + " SQL Scripts";

            // Scripts are loaded once and feed both the table and the group dropdown, so the group
            // options list every group regardless of the current filters.
            var scripts = DB.DatabaseChangeScripts_GetChangeScripts(this.ApplicationId);

            // Count is turned into the row limit: "all" gives null and no limit, "100" gives 100,
            // and a missing value gives 25.
            var ctlScriptContainer = GetChangeScriptsTable(
                this.ApplicationId.Id, this.ReleaseNumber, this.Status,
                this.Count == "all" ? null : AH.ParseInt(this.Count) ?? 25, this.Group,
                scripts
            );

            // Option text doubles as the value, so "50" round-trips as Count=50; the "all" option
            // matches the "all" test above.
            var ctlFilter = new Select(
                new[] { 25, 50, 100, 250, 500, 1000 }.Select(n => new Option(n.ToString())),
                new Option("all", "all")
            );

            var releases = DB.Releases_GetReleasesSlim(this.ApplicationId);

            // The "any" option carries an empty value, which GetChangeScriptsTable treats as no
            // release filter.
            var ctlReleases = new Select(
                new Option("any", string.Empty),
                releases.Select(r => new Option(r.Release_Name, r.Release_Number))
            );

            var ctlStates = new Select(
                new Option("active", "active"),
                new Option("inactive", "inactive"),
                new Option("any", "any")
            );

            // Blank group names are excluded and the rest are deduplicated and sorted, so
            // ungrouped scripts appear only when "any" is chosen.
            var ctlGroups = new Select(
                new Option("any", string.Empty),
                scripts
                    .Select(d => d.Group_Name)
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Distinct()
                    .OrderBy(d => d)
                    .Select(d => new Option(d, d))
            );

            // Loads the stupidtable library that the document-ready script below calls.
            this.IncludeClientResource(WebResources.stupidtable);

            // The filter keys are the same names as the query-string properties, and the select
            // instances are the ones placed in the banner below.
            this.HeadContent.Add(
                new SimpleFilter(ctlScriptContainer) { 
                    { "Count", ctlFilter },
                    { "ReleaseNumber", ctlReleases },
                    { "Status", ctlStates },
                    { "Group", ctlGroups }
                }
            );

            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId, this.Title, 
                    new BannerSection("Count:", ctlFilter),
                    new BannerSection("Release:", ctlReleases),
                    new BannerSection("Status:", ctlStates),
                    new BannerSection("Group:", ctlGroups)
                ) { { "Settings", ApplicationAllSettingsPage.BuildUrl(this.ApplicationId) } },
                new ContentContainer(
                    new SolidTabs(
                        new Tab(new A(DatabasesOverviewPage.BuildUrl(this.ApplicationId), "Database Connections")),
                        new Tab(new A(ChangeScriptsOverviewPage.BuildUrl(this.ApplicationId.Id), "SQL Scripts"), true)
                    ),
                    new InfoBox(
                        new P("There must be at least one release for this application in order to create an change script."),
                        new ActionButtonContainer(
                            new OpenModalButtonLink(CreateReleasePage.BuildUrl(this.ApplicationId), "Create Release")
                        ) {
                            // The Create Release button needs the release-management privilege;
                            // the whole info box appears only when the application has no
                            // releases.
                            Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Releases_ManageRelease, applicationId: this.ApplicationId)
                        }
                    ) { Visible = releases.Count == 0 },
                    new SimplePageControl(
                        ctlScriptContainer,

                        new ActionButtonContainer(
                            new LeftAlignedButtonContainer(
                                new OpenModalButtonLink(
                                    DownloadChangeScriptPackagePage.BuildUrl(this.ApplicationId.Id),
                                    "Download Deployment Tool"
                                ) { Classes = { "button", "solid", "grey" } },                        
                                new ButtonLink(
                                    DownloadChangeScriptsHandler.BuildUrl(this.ApplicationId.Id), "Download All Scripts"
                                ) { Classes = { "button", "solid", "grey" } }
                            ) {
                                Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.DatabaseChangeScripts_ViewChangeScripts, applicationId: this.ApplicationId)
                            },
                            new OpenModalButtonLink(
                                CreateOrUpdateChangeScriptPage.BuildUrl(this.ApplicationId),
                                "Create SQL Script"
                            ) {
                                Visible = WebUserContext.CanPerformTask(
                                    BuildMasterSecuredTask.DatabaseChangeScripts_ManageChangeScripts, 
                                    applicationId: this.ApplicationId
                                )
                            }
                        ),
                        new RenderJQueryDocReadyDelegator(w => w.Write(
                            "\n" +
                            "function bindTable() {\n" +
                            "    $('#"+ctlScriptContainer.ID+" table').stupidtable();\n" +
                            "}\n" +
                            "\n" +
                            "// when PartialRender replaces the table, the stupidtable binding is lost; \n" +
                            "// rebind whenever there is a successful ajax request\n" +
                            "$(document).ajaxSuccess(function(){\n" +
                            "    bindTable();\n" +
                            "});\n" +
                            "\n" +
                            "bindTable();\n"
                        ))
                    ) { Visible = releases.Count > 0 }
                )
            );
        }

        /// <summary>
        /// Validates the view privilege itself before filtering. Empty release or group arguments
        /// match everything. Results are ordered newest release first by Numeric_Release_Number,
        /// then by script name, and are truncated to count when it has a value.
        /// </summary>
        private static TitledContainer GetChangeScriptsTable(int appId, string releaseNumber, string state, int? count, string groupName, IList<Tables.DatabaseChangeScripts_Extended> allScripts)
        {
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.DatabaseChangeScripts_ViewChangeScripts, applicationId: appId);

            IEnumerable<Tables.DatabaseChangeScripts_Extended> ds = allScripts
                .Where(s => string.IsNullOrEmpty(releaseNumber) || releaseNumber == s.Release_Number)
                .Where(s => string.IsNullOrEmpty(groupName) || groupName == s.Group_Name)
                .Where(s => (state == "active" && s.Active_Indicator) || (state == "inactive" && !s.Active_Indicator) || state == "any")
                .OrderByDescending(s => s.Numeric_Release_Number)
                .ThenBy(s => s.Script_Name);

            // A null count keeps every filtered script.
            if (count.HasValue)
                ds = ds.Take(count.Value);

            // data-sort attributes tell stupidtable how to compare each column. The Release and
            // Last Modified columns sort on the data-sort-value set in each row, not on the
            // displayed text.
            var rows = new StyledTable(
                new StyledTableHeaderRow(
                    new StyledTableHeaderCell("Script") { Attributes = { { "data-sort", "string" } } },
                    new StyledTableHeaderCell("Group") { Attributes = { { "data-sort", "string" } } },
                    new StyledTableHeaderCell("Release") { Attributes = { { "data-sort", "int" } } },
                    new StyledTableHeaderCell("Last Modified") { Attributes = { { "data-sort", "string" } } },
                    ""
                )
            ) { ID = "tblChangeScripts" };

            // The three privilege checks run once, before the loop, and are reused for every row.
            var allowView = WebUserContext.CanPerformTask(BuildMasterSecuredTask.DatabaseChangeScripts_ViewChangeScripts, applicationId: appId);
            var allowModify = WebUserContext.CanPerformTask(BuildMasterSecuredTask.DatabaseChangeScripts_ManageChangeScripts, applicationId: appId);
            var allowExecute = WebUserContext.CanPerformTask(BuildMasterSecuredTask.DatabaseChangeScripts_ExecuteChangeScripts, applicationId: appId);

            int recordCount = 0;
            // The filtered sequence is lazy and is enumerated only here; recordCount counts the
            // rows actually produced.
            foreach (var cfg in ds)
            {
                recordCount++;
                // Without the view privilege, the script name is shown as plain text rather than a
                // link. A null Release_Id becomes 0 in the release link. The release cell sorts by
                // the numeric release number. The date uses the sortable "s" format, so string
                // order matches time order. The separator shows only when both edit and deploy are
                // visible. Both modals refresh the table when closed.
                rows.Rows.Add(
                    new StyledTableRow(
                        new StyledTableCell(
                            new A(ChangeScriptPage.BuildUrl(appId, cfg.Script_Id), cfg.Script_Name) { Visible = allowView },
                            new Span(cfg.Script_Name) { Visible = !allowView }
                        ),
                        new StyledTableCell(cfg.Group_Name),
                        new StyledTableCell(new A(ReleaseOverviewPage.BuildUrl((ApplicationId)appId, cfg.Release_Id.GetValueOrDefault()), cfg.Release_Name)) { Attributes = { { "data-sort-value", cfg.Numeric_Release_Number.ToString()} } },
                        new StyledTableCell(WUtil.FormatFriendlyUserActionTime(cfg.ModifiedBy_User_Name, cfg.ModifiedOn_Date)) { Attributes = { { "data-sort-value", cfg.ModifiedOn_Date.ToString("s")} } },
                        new ActionButtonContainer(
                            new ModalHyperLink(
                                CreateOrUpdateChangeScriptPage.BuildUrl(appId, cfg.Script_Id), "edit"
                            ) { UpdateOnClose = rows, Visible = allowModify },

                            new Span(" | ") { Visible = allowModify & allowExecute },

                            new ModalHyperLink(
                                ExecuteChangeScriptPage.BuildUrl(cfg.Script_Id), "deploy"
                            ) { UpdateOnClose = rows, Visible = allowExecute }
                        )
                    )
                );
            }

            // An empty result still renders one row carrying the message.
            if (recordCount == 0)
                rows.Rows.Add(new StyledTableRow("There are no change scripts to display."));

            // The "(n of m)" suffix compares against every script loaded, not the filtered set, so
            // it appears whenever any filter or the count limit hides rows; m counts both active
            // and inactive scripts. With 40 loaded and 25 shown the heading reads "Change
            // Scripts Overview (25 of 40)".
            var displayedCount = recordCount != allScripts.Count ? $"({recordCount} of {allScripts.Count})" : "";

            // The create link needs the manage privilege. The container's fixed ID is the one the
            // doc-ready script selects on for stupidtable binding.
            return new TitledContainer(
                new TitledContainerHeading(
                    "Change Scripts Overview " + displayedCount,
                    new ActionButtonContainer(
                        new ModalHyperLink(CreateOrUpdateChangeScriptPage.BuildUrl(appId), "create") { UpdateOnClose = rows }
                    ) { Visible = allowModify }
                ),
                rows
            ) { ID = "ctlChangeScripts" };
        }

        /// <summary>
        /// This explicit interface implementation has an empty body; the privilege checks for this
        /// page happen in CreateChildControls and GetChangeScriptsTable.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
