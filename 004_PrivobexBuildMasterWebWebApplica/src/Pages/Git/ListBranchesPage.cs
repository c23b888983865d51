/*
 * Renders a repository page that lists a Git connection's branches in separate active and stale
 * tables. Each row links to the branch, its latest commit, its most recent build and a dialog for
 * starting a build. Before the tables, it warns when the least recently run repository monitor is
 * more than ten minutes behind. The local functions share the monitor list loaded at the start.
 * This lets each branch row show one lightning link per monitor whose filter matches it, or a
 * faint link for creating one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Git
{
    [PageTitle("Git Repository")]
    [CanonicalUrl("/git/repository")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Connections_ViewConnections)]
    [ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.Overview)]
    internal sealed class ListBranchesPage : BrowseRepositoryPageBase
    {
        /// <summary>
        /// Only the repository argument is added here; the application id is handed to
        /// BuildUrlBase.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, string repository = null)
        {
            return BuildUrlBase<ListBranchesPage>(applicationId, Arg(nameof(Repository), repository));
        }

        protected override bool ShowBranchPicker => false;

        protected override async Task AddMainContentControlsAsync(ContentContainer mainContent, GitConnection connection)
        {
            // Loaded once, then reused by GetBranchMonitorIcon for every branch row.
            var monitors = ResourceMonitorModel.GetResourceMonitors(connection.ResourceInfo.SecureResource_Id);

            if (monitors.Count > 0)
            {
                // Sorting ascending and taking the first item picks the oldest last-run date, so a
                // single lagging monitor is enough to trigger the warning. A missing date becomes
                // DateTime.MaxValue, which never passes the check. Example: if the oldest run was
                // at 12:00 and it is now 12:15 UTC, 12:00 is earlier than 12:05, so the warning
                // appears.
                var lastRun = monitors.OrderBy(m => m.MonitorInfo.LastRun_Date).FirstOrDefault()?.MonitorInfo.LastRun_Date ?? DateTime.MaxValue;
                if (lastRun < DateTime.UtcNow.AddMinutes(-10))
                {
                    mainContent.Controls.Add(InfoBox.Warning($"Git Repository Monitors were last run on {WUtil.FormatUtcDateTime(lastRun)}, which means that automated builds may not be triggered as expected. There could be an issue with the BuildMaster Service, which you can investigate on Admin > Service."));
                }
            }

            var branches = (await connection.GetBranchesAsync().ToListAsync());

            // The default branch counts as active even when stale, and the two filters are exact
            // opposites, so every branch appears in exactly one table.
            mainContent.Controls.Add(new TitledContainer(
                "Active Branches",
                CreateBranchTable(branches.Where(b => b.IsDefault || !b.IsStale), "No active branches.")
            ));

            mainContent.Controls.Add(new TitledContainer(
                "Stale Branches",
                CreateBranchTable(branches.Where(b => !b.IsDefault && b.IsStale), "No stale branches.")
            ));

            AhTable CreateBranchTable(IEnumerable<GitBranchInfo> branches, string emptyMessage)
            {
                var anyBranches = false;
                var table = new AhTable(
                    new AhTableHeaderRow("Branch Name", "Latest Commit", "Latest Build", ""),
                    Array.Empty<AhTableRow>()
                );

                // Rows are sorted by name, and a separate build query runs against the database
                // for each branch.
                foreach (var branch in branches.OrderBy(b => b.Name))
                {
                    // Tracked inside the loop so the filtered sequence is enumerated only once to
                    // detect emptiness.
                    anyBranches = true;

                    var build = DB.Builds_GetBuildsWithGitInfo((int?)this.ApplicationId, connection.ConnectionName, branch.Name, null, 1).FirstOrDefault();

                    table.AddRow(
                        new AhTableRow(
                            new AhTableCell(
                                new GitBranchHyperlink(this.ApplicationId, this.Repository, branch.Name),
                                GetBranchMonitorIcon(branch.Name)
                            ),
                            new GitCommitSummary(this.ApplicationId, this.Repository, branch.Commit, branch.Name),
                            build == null ? new I("no builds"): new BuildHyperlink(build),
                            new A(CreateGitBuildPage.BuildUrl(this.ApplicationId, branch.Name, branch.Commit.Hash, connection.ResourceInfo.SecureResource_Id), "") { Class = "icon run" }.ToModalLink()
                        )
                    );
                }

                if (!anyBranches)
                    table.AddRow(new AhTableRow(new AhTableCell(emptyMessage) { ColumnSpan = 5 }));

                return table;
            }

            object GetBranchMonitorIcon(string branch)
            {
                var icons = new Span(" ");

                foreach (var item in monitors)
                {
                    // The cast assumes every monitor on this resource is a GitRepositoryMonitor;
                    // any other type throws InvalidCastException.
                    var monitor = (GitRepositoryMonitor)item.Monitor;
                    if (monitor.MatchesFilter(branch))
                    {
                        // Inactive monitors are still listed, but struck through and dimmed.
                        var icon = new A(EditResourceMonitorPage.BuildUrl(item.MonitorInfo.ResourceMonitor_Id), "⚡") { Title = item.Trigger.GetDescription().ToString(), Style = item.MonitorInfo.Inactive_Indicator == Privobex.Data.YNIndicator.Yes ? "text-decoration: line-through; opacity: 0.75;" : null }.ToModalLink();
                        icons.Controls.Add(icon);
                    }
                }

                // The span starts with its one space child, so a count of one means no monitor
                // matched. In that case, a faint link for creating a monitor on this branch is
                // added instead.
                if (icons.Controls.Count == 1)
                {
                    icons.Controls.Add(new A(CreateGitRepositoryMonitorPage.BuildUrl(this.ApplicationId, connection.ResourceInfo.SecureResource_Id, branch), "⚡") { Title = "Monitor branch", Style = "opacity: 0.2" }.ToModalLink());
                }

                return icons;
            }
        }
    }
}
