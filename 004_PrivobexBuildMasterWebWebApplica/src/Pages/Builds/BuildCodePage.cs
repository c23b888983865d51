/*
 * Renders a build's Code page. It compares the Git commit the build was made from with an earlier
 * commit, then lists the commits and changed files between them. AddPageContentAsync chooses the
 * other side of the comparison: a build named in the query string, otherwise the build returned by
 * DB.Builds_GetPreviousDeployedBuild, otherwise a few ancestor commits. It then syncs and opens
 * the local repository and adds an info box explaining that choice. The commit range goes to
 * CreateCommitsTable and the tree diff to CreateChangesTable, shown in tabs, while exceptions
 * raised during connection or repository work become an error box.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Git;
using Privobex.Diagnostics;
using Privobex.Extensibility.Git;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tab = Privobex.Web.Controls.Layout.Tab;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds;

[BuildPageUrl("code")]
[PageTitle("Code")]
[SecuredTaskRequired(BuildMasterSecuredTask.Builds_ViewBuild)]
[ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.Builds)]
internal sealed class BuildCodePage : BuildPageBase
{
    /// <summary>
    /// Build to compare against. When it is absent, the previous deployed build is used. A supplied
    /// build without a Git commit is discarded, which falls back to ancestor commits, not to the
    /// previous deployed build.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? OtherBuildId { get; set; }

    /// <summary>
    /// Adds OtherBuildId as a query argument to the standard build page URL, so a chosen comparison
    /// target is carried in the link.
    /// </summary>
    public static string BuildUrl(Data.Tables.Builds_Extended build, int? otherBuildId)
    {
        return BuildPageBuildUrl<BuildCodePage>((ApplicationId)build.Application_Id, build.Build_Id, build.Release_Number, build.Build_Number, Arg(nameof(OtherBuildId), otherBuildId));
    }

    protected override async Task AddPageContentAsync(SimpleControlCollection pageContent)
    {
        // Without a commit there is nothing to diff, so only a warning is shown; the
        // null-conditional also covers a missing build.
        if (this.Build?.GitCommit == null)
        {
            pageContent.Add(
                InfoBox.Warning(
                    "This build is not associated with a Git commit, which means the commits and files associates with this build cannot be shown on this page."
                )
            );

            return;
        }

        Data.Tables.Builds_Extended? otherBuild = null;

        if (this.OtherBuildId != null)
        {
            otherBuild = DB.Builds_GetBuildById(this.OtherBuildId);
            if (otherBuild.GitCommit == null)
                otherBuild = null;
        }
        else
        {
            otherBuild = DB.Builds_GetPreviousDeployedBuild(this.Build.Build_Id);
        }

        try
        {
            // Throwing here sends a missing connection to the catch below, so it is reported in
            // the same error box as repository failures.
            var connection = GitConnection.FromSecureResourceName(this.ApplicationId, this.Build.GitRepository_Name)
                ?? throw new InvalidOperationException($"The git connection \"{this.Build.GitRepository_Name}\" that's associated with this build was not found");

            // Syncs only when the cache status is OK and the cache is at least one minute old; for
            // example, 30 seconds gives 0.5 minutes and no sync. A null LastCached makes the
            // comparison false. Sync errors are swallowed, so the existing local copy is still
            // read.
            if (connection.AhCache.ConnectionStatus == GitConnectionStatus.OK && (DateTime.UtcNow - connection.AhCache.LastCached)?.TotalMinutes >= 1)
            {
                // don't have upstream connection sync this connection if it's a connection that was recently synchronized
                try
                {
                    await connection.BeginSyncAsync(true, this.Context.CancellationToken);
                }
                catch
                {
                }
            }

            // Disposed when the try block exits, including when an exception jumps to the catch.
            using var repo = await connection.GetLocalRepositoryAsync();

            var selectedBranchName = !string.IsNullOrEmpty(this.Build.GitBranch_Name)
                ? this.Build.GitBranch_Name
                : (await connection.GetBranchesAsync().FirstOrDefaultAsync(b => b.IsDefault) ?? throw new InvalidOperationException("no branches")).Name;

            var commits = repo.GetCommit(this.Build.GitCommit.ToString()!);
            var lastCommit = otherBuild?.GitCommit;

            // Short list of ancestors of the build's commit. An empty list is treated as the
            // repository's first commit. Otherwise the list serves as the fallback comparison
            // point, and its Count appears in the warning text.
            var commitsBetween = repo.GetCommits(new GitBrowseTarget(GitBrowseTargetType.Commit, commits.Hash), null, 1, 5).ToList();
            if (commitsBetween.Count is 0)
            {
                pageContent.Add(
                    InfoBox.Info(
                        new P(
                            "This is the first commit (",
                            new GitCommitHyperlink(this.Build),
                            ") in this repository.  There is nothing else to compare to."
                        )
                    )
                );

                return;
            }
            else if (otherBuild is null)
            {
                // With no other build, the last entry of the ancestor list becomes the comparison
                // base, so the commit range below matches the count shown in the message.
                lastCommit = new GitObjectId(commitsBetween.Last().Hash);

                pageContent.Add(
                    InfoBox.Warning(
                        new P(
                            "No previous builds of this application have been deployed to the final stage of a pipeline." +
                            "  Comparing commit (",
                            new GitCommitHyperlink(this.Build),
                            ") with the previous ",
                            commitsBetween.Count,
                            " commits (",
                            new GitCommitHyperlink(this.ApplicationId, this.Build.GitRepository_Name, (lastCommit!.Value.ToString()!), this.Build.GitBranch_Name),
                            ") instead."
                        ),
                        new ActionButtonContainer(new ButtonLink(SelectBuildComparisonPage.BuildUrl(this.BuildId), "Compare with Another Build").ToModalLink())
                    )
                );
            }
            else
            {
                // Two builds on one commit leave nothing between them, so the ancestor-list
                // fallback is used, as when no other build exists.
                if (otherBuild.GitCommit == this.Build.GitCommit)
                {
                    lastCommit = new GitObjectId(commitsBetween.Last().Hash);
                    pageContent.Add(
                        InfoBox.Warning(
                            new P(
                                "These builds were both built using the same commit." +
                                "  Comparing commit (",
                                new GitCommitHyperlink(this.Build),
                                ") with the previous ",
                                commitsBetween.Count,
                                " commits commit (",
                                new GitCommitHyperlink(this.ApplicationId, this.Build.GitRepository_Name, (lastCommit!.Value.ToString()!), this.Build.GitBranch_Name),
                                ") instead."
                            ),
                            new ActionButtonContainer(new ButtonLink(SelectBuildComparisonPage.BuildUrl(this.BuildId), "Compare with Another Build").ToModalLink())
                        )
                    );
                }
                else
                {
                    pageContent.Add
                    (
                        InfoBox.Info(
                            new P(
                                "Comparing this build's commit (",
                                new GitCommitHyperlink(this.Build),
                                ") with ",
                                new BuildHyperlink(otherBuild),
                                " (",
                                new GitCommitHyperlink(otherBuild),
                                ")"
                            ),
                            new ActionButtonContainer(new ButtonLink(SelectBuildComparisonPage.BuildUrl(this.BuildId), "Compare with Another Build").ToModalLink())
                        )
                    );
                }
            }

            // Commits from the build's commit back to lastCommit; these fill the Commits tab. If
            // this sequence is empty, the Last() call below throws and the catch reports it.
            var compCommit1 = repo
                .GetCommits(new GitBrowseTarget(GitBrowseTargetType.Commit, commits.Hash), new GitBrowseTarget(GitBrowseTargetType.Commit, lastCommit.ToString()));

            // Starts at the last commit of that range and takes up to two commits. The second,
            // when present, is the diff base, so the changes include those made by the last listed
            // commit itself; with only one commit available, the diff starts from that commit.
            var compCommit2 = repo
                .GetCommits(new GitBrowseTarget(GitBrowseTargetType.Commit, compCommit1.Last().Hash.ToString()), take: 2)
                .ToList();

            // File-level changes from that base to the build's commit, shown in the Changes tab.
            var patch = repo
                .GetTreeChanges(new GitBrowseTarget(GitBrowseTargetType.Commit, compCommit2.Last().Hash), new GitBrowseTarget(GitBrowseTargetType.Commit, commits.Hash))
                .ToList();


            // The third tab only holds a link to the file browser at this build's commit. The
            // script strips inline and jQuery click handlers from anchors under .tab-link, so
            // clicking follows the href instead of switching tabs.
            pageContent.Add(
                new BorderBox(
                    new TabbedContainer(
                        new TabbedContent("Commits", CreateCommitsTable(compCommit1)),
                        new TabbedContent("Changes", CreateChangesTable(patch, connection)),
                        new TabbedContent(
                            new Tab(
                                new A(
                                    BrowseFilesPage.BuildUrl(this.ApplicationId, this.Build.GitBranch_Name, this.Build.GitRepository_Name, this.Build.GitCommit?.ToString()!),
                                    "view all files"
                                )
                            ) { Class = "tab-link" },
                            new Div()
                        )
                    ),
                    new JavascriptBlock("$(document).ready(function(){$('.tab-link a').prop('onclick', null).off('click');});")
                )
            );
        }
        catch (Exception ex)
        {
            // Shows the exception message with the commit and repository name. Nothing is
            // rethrown, so the method completes normally after adding the error box.
            pageContent.Add(
                InfoBox.Error(
                    new P(
                        "An unexpected error occurred while reading this commit (",
                        new Element("code", this.Build.GitCommit?.ToString()!),
                        ") from ",
                        new Element("code", this.Build.GitRepository_Name),
                        ":"
                    ),
                    new P(ex.Message)
                )
            );
        }
    }

    protected override void AddSideBySideResources()
    {
        // Registers this page's stylesheet through the base class's client resource list.
        base.IncludeClientResource(new StylesheetResource("/pages/builds/BuildCodePage.css"));
    }

    /// <summary>
    /// Renders one row per commit: a link to the commit, then a cell with its message and its
    /// author with a friendly timestamp.
    /// </summary>
    private AhTable CreateCommitsTable(IEnumerable<GitCommitInfo> commits)
    {
        // A flag is used instead of counting, so the sequence is enumerated only once here; an
        // empty sequence gets a single placeholder row.
        bool any = false;

        var table = new AhTable
        {
        }.AddClasses("commits-table");

        foreach (var c in commits)
        {
            any = true;

            table.AddRow(
                new AhTableRow
                {
                    new GitCommitHyperlink(this.ApplicationId, this.Build.GitRepository_Name, c.Hash, this.Build.GitBranch_Name),
                    new AhTableCell
                    {
                        new Div(c.Message),
                        new Div(new I(WUtil.FormatFriendlyUserActionTime(c.AuthorName, c.Timestamp.UtcDateTime)))
                    }
                }
            );
        }

        if (!any)
        {
            table.AddRow(
                new AhTableRow(
                    new AhTableCell("No commits.")
                    {
                        ColumnSpan = 3
                    }
                )
            );
        }

        return table;
    }

    /// <summary>
    /// Renders one row per changed path. Only modified entries link, in a popup, to a comparison of
    /// the current and old entry ids; every other status shows the path and the enum name.
    /// </summary>
    private static AhTable CreateChangesTable(IEnumerable<TreeEntryChange> patch, GitConnection connection)
    {
        bool any = false;

        var table = new AhTable();

        foreach (var change in patch)
        {
            any = true;

            if (change.Status == TreeEntryChangeStatus.Modified)
            {
                // Counts appear only when both are positive: 3 additions and 2 deletions shows "3
                // additions, 2 deletions", while 3 additions and 0 deletions shows just
                // "Modified".
                var mod = change.Additions > 0 && change.Deletions > 0 ? $"{change.Additions} additions, {change.Deletions} deletions" : "Modified";

                table.AddRow(
                    new PopupHyperlink(CompareItemVersionsPage.BuildUrl(connection, change.CurrentEntry.Id, change.OldEntry.Id, change.Path), change.Path),
                    mod
                );
            }
            else
            {
                table.AddRow(change.Path, change.Status.ToString());
            }
        }

        if (!any)
        {
            // Placeholder spans the two columns used by the path and status rows above.
            table.AddRow(
                new AhTableRow(
                    new AhTableCell("No changes.")
                    {
                        ColumnSpan = 2
                    }
                )
            );
        }

        return table;
    }
}
