/*
 * Lists recent builds held for one external CI server connection of an application, and lets the
 * user switch project and row count through a filter. CreateChildControls picks the connection,
 * builds the banner, monitor icons, sync notice and an empty table, and stores the row-filling
 * work in lateLoadTableRows. InitializeAsync runs that stored work after the base initialization,
 * so rows are added only when CreateChildControls has run first and found at least one connection.
 * When there are no connections the page shows an error box and nothing else.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.CI;
using Privobex.Data;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.CI
{
    /// <summary>
    /// Simple view of builds on an external CI server.
    /// </summary>
    [CanonicalUrl("/ci/builds")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Connections_ManageConnections)]
    internal sealed class ListCIServerBuildsPage : BuildMasterSimplePage, IApplicationHandler
    {
        /// <summary>
        /// Fills tblCIBuilds from the database; stays null when the page returns early because the
        /// application has no connections.
        /// </summary>
        private Action lateLoadTableRows;

        /// <summary>
        /// Name of the connection to show; when absent or unmatched, the first connection is used.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Project { get; set; }
        /// <summary>
        /// Number of builds to load; a null value falls back to 25 when rows are fetched.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? Count { get; set; }

        public ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// A null project adds no preference, so the page opens on the first connection.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, string project = null)
        {
            return BuildMasterSimplePage.BuildUrlBase<ListCIServerBuildsPage>(
                applicationId,
                SimplePageBase.Arg("Project", project)
            );
        }
        protected async override Task InitializeAsync()
        {
            await base.InitializeAsync();
            // The null-conditional call skips row loading on the no-connections path, where the
            // delegate was never assigned.
            this.lateLoadTableRows?.Invoke();
        }
        protected override void CreateChildControls()
        {
            var allConnections = CIServerConnection.GetConnections(this.ApplicationId).ToList();
            // With no connections, the page shows only the banner and an error box, and then
            // returns before any table or filter is built.
            if (allConnections.Count == 0)
            {
                AhControls.Add(
                    this.MainContent,
                    new BuildMasterBanner(
                        this.ApplicationId,
                        this.Title
                    ),
                    new ContentContainer(
                        InfoBox.Error(
                            new H2("No CI Server Connections"),
                            new P("There are no CI Server projects associated with this application. You can add one by navigating to Settings > Connections.")
                        )
                    )
                );
                return;
            }

            // OrderBy puts false before true, so a connection whose name equals Project sorts
            // first; because the sort is stable, an unmatched or null Project keeps the original
            // order. Example: connections A, B with Project "B" give keys true, false, so B is
            // chosen.
            var connection = allConnections.OrderBy(r => !string.Equals(r.ConnectionName, this.Project)).First();

            // Loads the resource monitors bound to this connection's secure resource; each one
            // becomes a lightning icon in the heading.
            var monitors = DB.ResourceMonitors_GetResourceMonitors(resourceId: connection.ResourceInfo.SecureResource_Id).ResourceMonitors_Extended;
            // The span starts with a single space, so its control count is 1 before any monitor
            // link is added.
            var monitorsSpan = new Span(" ");
            foreach (var m in monitors)
            {
#pragma warning disable BM8004
                // The monitor's stored trigger XML is deserialized only to produce the tooltip
                // text for its icon.
                var trigger = Persistence.DeserializeFromPersistedObjectXml<Privobex.BuildMaster.Extensibility.ResourceMonitors.ResourceMonitorTrigger>(m.Trigger_Configuration, true);
#pragma warning restore BM8004
                var link = Web.WebApplication.Pages.ResourceMonitors.EditResourceMonitorPage.BuildUrl(m.ResourceMonitor_Id);
                // Inactive monitors are still listed but drawn with a line through them.
                var anchor = new A(link, "⚡")
                {
                    Title = trigger.GetDescription().ToString(),
                    Style = m.Inactive_Indicator == YNIndicator.Yes ? "text-decoration: line-through;" : null
                };
                var modalAnchor = anchor.ToModalLink();
                monitorsSpan.Controls.Add(modalAnchor);
            }

            // A count of 1 is treated as no monitor links having been added, so a faint icon
            // offering to create a branch monitor is shown instead.
            if (monitorsSpan.Controls.Count == 1) // add button 
            {
                var btnAdd = new A(Web.WebApplication.Pages.ResourceMonitors.CreateCIProjectMonitorPage.BuildUrl(this.ApplicationId, connection.ResourceInfo.SecureResource_Id), "⚡")
                {
                    Title = "Monitor branch",
                    Style = "opacity: 0.2"
                };

                var modalAnchor = btnAdd.ToModalLink();
                monitorsSpan.Controls.Add(modalAnchor);
            }

            // The title is set here so that both the banner and the table header use the CI
            // service name.
            this.Title = connection.Service.ServiceName + " Builds";
            var tblCIBuilds = new AhTable(
                   new AhTableHeaderRow(connection.Service.ServiceName + " Build",
                       "Build Date",
                       "Status",
                       "Imported as Build"
                   )
            );

            // The rows are deferred into a delegate rather than added immediately; InitializeAsync
            // runs it once the base initialization has completed.
            this.lateLoadTableRows = () =>
            {
                // Example: with no Count in the query string, the 25 most recent builds for the
                // connection's secure resource are requested.
                foreach (var b in DB.CIServerBuilds_GetBuilds(connection.ResourceInfo.SecureResource_Id, this.Count ?? 25))
                {
                    object cell;
                    // A build with no LastImported_Build_Id gets a "not imported" cell with a
                    // modal import link; otherwise the cell links to the imported build.
                    if (!b.LastImported_Build_Id.HasValue)
                    {
                        cell = new AhTableCell(
                            new I("not imported"),
                            " ",
                            new A(ImportCiBuildPage.BuildUrl(b), "[import]").ToModalLink()
                        );
                    }
                    else
                    {
                        cell = new Controls.BuildHyperlink(b);
                    }

                    // The status block's colour comes from the CI service, which maps its own
                    // status text to a block type.
                    tblCIBuilds.AddRow(
                        new CIServerBuildHyperlink(b, connection),
                        WUtil.FormatUtcDateTime(b.CIBuild_Date),
                        new Privobex.Web.Controls.InfoBlock(b.Status_Text)
                        {
                            Solid = false,
                            BlockType = connection.Service.GetStatusInfoBlockType(b.Status_Text)
                        },
                        cell
                    );
                }
            };

            ISimpleControl syncedBlock;

            // A sync is triggered when the project has never synced, is syncing now, or last
            // synced at least 4 minutes ago. Example: 3 minutes since the last sync and no sync
            // running gives the static block, while 5 minutes gives the AJAX one.
            if (connection.Project.LastSync == null || connection.GetSyncStatus().IsUpdating || ((DateTime.UtcNow - connection.Project.LastSync.Value).TotalMinutes >= 4))
            {
                // The true argument is passed to the AJAX-rendered block; the loading text is
                // shown until it finishes.
                syncedBlock = new AjaxContentRenderer(new CISyncedInfoBlock(connection, true))
                {
                    LoadingContent = InfoBox.Info(new P("Synchronizing " + connection.Service.ServiceName + " Builds..."))
                };
                // Registers the table together with the sync block for partial rendering, so the
                // two are linked once the sync finishes.
                this.HeadContent.Add(new PartialRenderSetRegistration(tblCIBuilds, (Element)syncedBlock));
            }
            else
            {
                syncedBlock = new CISyncedInfoBlock(connection, false);
            }

            var content = new TitledContainer(
                new TitledContainerHeading(
                    new SimplePageControl("Recent " + connection.Service.ServiceName + " Builds ", monitorsSpan)
                ),
                tblCIBuilds
            );

            // Option value and text are both the connection name, so the selection maps straight
            // back to the Project argument.
            var ddlProject = new Select(
                from r in allConnections
                select new Option(r.ConnectionName, r.ConnectionName)
            )
            {
                SelectedValue = this.Project
            };

            var ddlCount = new Select(
                from n in new[] { 25, 50, 100, 250, 500, 1000 }
                select new Option(n.ToString())
            )
            {
                // A null Count gives an empty string here, because a null Nullable<int> produces
                // an empty string from ToString().
                SelectedValue = this.Count.ToString()
            };

            // The filter wraps the builds container and submits the Project and Count selections
            // under the names of the query string arguments.
            var filter = new SimpleFilter(content);
            filter.Add("Project", ddlProject);
            filter.Add("Count", ddlCount);
            this.HeadContent.Add(filter);

            // The Project section is hidden when there is only one connection, since there would
            // be nothing to switch to.
            AhControls.Add(
                this.MainContent,

                new BuildMasterBanner(
                    this.ApplicationId,
                    this.Title,
                    new BannerSection(
                        "Project:",
                        ddlProject
                    )
                    {
                       Style = ddlProject.Items.Count > 1 ? "" : "display:none"
                    },
                    new BannerSection(
                        "Count:",
                        ddlCount
                    )
                ),
                new ContentContainer(
                    new OnboardingUtil(this, this.ApplicationId).CreateOnboardingControls(),
                    syncedBlock,
                    content
                )
            );
        }
    }
}
