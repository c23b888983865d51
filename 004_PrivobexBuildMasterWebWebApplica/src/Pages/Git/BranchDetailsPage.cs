/*
 * Renders the details page for one Git branch of an application's repository connection. The main
 * content method lists the branches and resolves which branch to show. It opens the local
 * repository to read up to ten commits and loads up to five builds for that branch. Those results
 * feed three areas: a details table, a recent builds table and a recent commits table. Two local
 * functions read the same `connection`, `branch` and `builds` values. One collects the build
 * trigger links from resource monitors that match the branch, and the other renders one commit row
 * per commit, linking each to a matching build when there is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.BuildMaster.Web.WebApplication._WIP.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors;
using Privobex.Extensibility.Git;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Git
{
    [PageTitle("Git Branch")]
    [CanonicalUrl("/git/branch")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Connections_ManageConnections)]
    internal sealed class BranchDetailsPage : BrowseRepositoryPageBase
    {
        /// <summary>
        /// The base page's count picker is hidden because this page uses fixed limits: ten commits
        /// and five builds.
        /// </summary>
        protected override bool ShowCountPicker => false;

        /// <summary>
        /// When `branch` is omitted, the page later falls back to the first branch the connection
        /// reports.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, string? repository = null, string? branch = null)
        {
            return BuildUrlBase<BranchDetailsPage>(applicationId, Arg(nameof(Repository), repository), Arg(nameof(Branch), branch));
        }

        protected override async Task AddMainContentControlsAsync(ContentContainer mainContent, GitConnection connection)
        {
            var branches = await connection.GetBranchesAsync().ToListAsync();
            // An explicit `Branch` value is used as is, even if it is not in the list. Without
            // one, the first listed branch is used. A connection with no branches throws instead
            // of rendering.
            var branch = !string.IsNullOrEmpty(this.Branch) ? this.Branch : (branches.FirstOrDefault() ?? throw new InvalidOperationException("no branches")).Name;

            // `commits` is enumerated later by `RenderCommitsTable`, which is called inside this
            // block, so that enumeration happens before `repo` is disposed.
            using (var repo = await connection.GetLocalRepositoryAsync())
            {
                // The first commit returned supplies the "Last commit" row, which is hidden when
                // the branch yields no commits.
                var commits = repo.GetCommits(new(GitBrowseTargetType.Branch, branch), take: 10);
                var recentCommit = commits.FirstOrDefault();

                // This result is materialized into a list because it is counted, indexed and
                // searched several times below. The "Last release" row reads `builds[0]` and loads
                // that release only when the first build has a `Release_Id`; otherwise it shows
                // "not associated with release".
                var builds = (await DB.Builds_GetBuildsWithGitInfoAsync(this.ApplicationId, connection.ConnectionName, branch, null, 5)).ToList();

                // The error box appears only when no listed branch matches the resolved name
                // case-insensitively. For example, `Branch` "Main" with an existing "main" branch
                // keeps it hidden. The browse link is hidden when the connection has no browse
                // URL, and its text falls back to "git" when there is no service.
                mainContent.Controls.Add(
                    new InfoBox(InfoBoxType.Error, $"The {branch} branch does not exist in {this.Repository}.")
                    {
                        Visible = !branches.Any(b => b.Name.Equals(branch, StringComparison.OrdinalIgnoreCase))
                    },

                    new TwoColumnContainer(
                        new TitledContainer(
                            new TitledContainerHeading(
                                "Branch Details",
                                new A(connection.AhCache.BrowseUrl, "browse on " + (connection.Service?.ServiceName ?? "git"))
                                {
                                    Target = "_blank",
                                    Visible = !string.IsNullOrEmpty(connection.AhCache.BrowseUrl)
                                }
                            ),
                            new AhTable(
                                new AhTableRow("Name", branch),
                                new AhTableRow("Last commit", WUtil.FormatUtcDateTime(recentCommit?.Timestamp.UtcDateTime))
                                {
                                    Visible = recentCommit != null
                                },
                                new AhTableRow("Last release", builds.FirstOrDefault()?.Release_Id is null
                                    ? new I("not associated with release")
                                    : new ReleaseHyperlink(await DB.Releases_GetReleaseByIdAsync(builds[0].Release_Id))
                                ),
                                new AhTableRow("Build trigger", GetAutomatedBuildTrigger(branch))
                            )
                        ),
                        new TitledContainer(
                            new TitledContainerHeading(
                                "Recent Builds",
                                new A(CreateGitBuildPage.BuildUrl(this.ApplicationId, branch, secureResourceId: connection.ResourceInfo.SecureResource_Id), "create").ToModalLink(true)
                            ),
                            new AhTable(
                                (from b in builds
                                select new AhTableRow(
                                    new BuildHyperlink(b) { HideDate = true },
                                    new AhTableCell(b.Pipeline_Name switch { null => (object)new I("none"), _ => new PipelineHyperlink(b.Application_Id, b.Pipeline_Name) }, b.Furthest_PipelineStage_Name is not null ? " (" + b.Furthest_PipelineStage_Name + ")" : null),
                                    WUtil.FormatUtcDateTime(b.Latest_Execution_Date ?? b.CreatedOn_Date),
                                    b.GitCommit_Hash is null ? null : new GitCommitHyperlink(b)
                                )).ToArray()
                            ),
                            new InfoBox(InfoBoxType.Information, "No builds exist. ")
                            {
                                Visible = builds.Count <= 0
                            }
                        )
                    ),

                    new TitledContainer(
                        new TitledContainerHeading(
                            "Recent Commits",
                            new A(BrowseCommitsPage.BuildUrl(this.ApplicationId, this.Repository, this.Branch, null), "view all commits"),
                            " | ",
                            new A(BrowseFilesPage.BuildUrl(this.ApplicationId, this.Branch, this.Repository, null, null, null), "view all files")
                         ),
                         RenderCommitsTable(commits)
                    )
                );

                // Collects links to the Git repository monitors on this connection's secure
                // resource whose filter matches the branch. Each link is an "[edit]" link, struck
                // through when the monitor is marked inactive, with a tooltip describing its
                // trigger.
                object GetAutomatedBuildTrigger(string branch)
                {
                    // The span starts with one text child, a single space, so a count of one later
                    // means no monitor link was added.
                    var span = new Span(" ");

                    foreach (var monitorModel in ResourceMonitorModel.GetResourceMonitors(connection.ResourceInfo.SecureResource_Id))
                    {
                        // Monitors of other types, or Git monitors whose filter rejects this
                        // branch, are skipped.
                        if (monitorModel.Monitor is GitRepositoryMonitor gitMonitor && gitMonitor.MatchesFilter(branch))
                        {
                            var link = new A(EditResourceMonitorPage.BuildUrl(monitorModel.MonitorInfo.ResourceMonitor_Id), "[edit]")
                            {
                                Style = monitorModel.MonitorInfo.Inactive_Indicator == true ? "text-decoration: line-through;" : null,
                                Title = monitorModel.Trigger.GetDescription().ToString(),
                            }.ToModalLink();

                            span.Controls.Add(link);
                        }
                    }

                    // If no link was added, the span still holds only its initial space.
                    if (span.Controls.Count == 1)
                    {
                        // no links, because there were no triggers, so add a "create new" link
                        var link = new A(CreateGitRepositoryMonitorPage.BuildUrl(
                            this.ApplicationId,
                            secureResourceId: connection.ResourceInfo.SecureResource_Id,
                            branch
                        ), "[create]")
                        {
                            Title = "Monitor branch"
                        }.ToModalLink();
                        // With this link the cell offers to create a monitor for the branch
                        // instead of showing only a blank space.
                        span.Controls.Add(link);
                    }

                    return span;
                }

                // Builds one row per commit with five cells: the commit link, the message with
                // author and time, tag blocks, the matching build or "no build", and a
                // create-build icon.
                AhTable RenderCommitsTable(IEnumerable<GitCommitInfo> commits)
                {
                    // The "commits-table" class ties this table to the page stylesheet added in
                    // `AddSideBySideResources`.
                    var commitsTable = new AhTable
                    {
                        Classes = { "commits-table" }
                    };

                    // A flag is used instead of counting `commits` first, so the sequence is
                    // enumerated only once.
                    bool hasCommits = false;

                    foreach (var c in commits)
                    {
                        // Only the five loaded builds are searched, so an older commit whose build
                        // fell outside them shows "no build". The comparison uses the build's
                        // commit rendered as a string against the hash, ignoring case. If several
                        // builds match, the first is used.
                        var commitBuild = builds.FirstOrDefault(b => b.GitCommit?.ToString().Equals(c.Hash, StringComparison.OrdinalIgnoreCase) ?? false);
                        hasCommits = true;
                        // The tag links and the create-build link use the resolved `branch`, not
                        // the raw `Branch` property.
                        var commitRow = new AhTableRow(
                            new GitCommitHyperlink(this.ApplicationId, this.Repository, c.Hash, branch),
                            new AhTableCell(
                                new Div(c.Message),
                                new Div(new I(WUtil.FormatFriendlyUserActionTime(c.AuthorName, c.Timestamp.UtcDateTime, DateTimeFormat.Long)))
                            ),
                            new AhTableCell(c.Tags.Select(t => new GitTagBlock(t, BrowseCommitsPage.BuildUrl(this.ApplicationId, this.Repository, branch, t.Name)))),
                            commitBuild is not null ? (object)new BuildHyperlink(commitBuild) : new I("no build"),
                            new AhTableCell(
                                new A(CreateGitBuildPage.BuildUrl(this.ApplicationId, branch, c.Hash, secureResourceId: connection.ResourceInfo.SecureResource_Id), string.Empty)
                                {
                                    Class = "icon run",
                                    Title = "Create new build"
                                }.ToModalLink()
                            )
                            {
                                // This keeps the icon-only column narrow and aligned to the right
                                // edge.
                                Style = "width: 20px; text-align: right;"
                            }
                        );

                        commitsTable.AddRow(commitRow);
                    }

                    if (!hasCommits)
                    {
                        // The span of five matches the five cells in each commit row, so the
                        // message fills the full table width.
                        commitsTable.AddRow(new AhTableRow(new AhTableCell("No commits.")
                        {
                            ColumnSpan = 5
                        }));
                    }

                    return commitsTable;
                }
            }
        }

        protected override void AddSideBySideResources()
        {
            // Loads the page-specific stylesheet next to the page's content.
            base.IncludeClientResource(new StylesheetResource("/pages/git/branchdetailspage.cs.css"));
        }
    }
}
