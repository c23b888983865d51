/*
 * Renders one Git commit in the repository browser. It reads the first two entries that GetCommits
 * returns for the Commit query value from the connection's local repository, diffs the second
 * against the first, looks up the latest build recorded for that hash, and lays out details,
 * message, tags and a per-file change table. If reading fails or no commit is returned, only an
 * error box is added and the build lookup is skipped. Modified files link to
 * CompareItemVersionsPage, which shows a side-by-side diff.
 */
using System.Collections.Immutable;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication._WIP.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Git;
using Privobex.Extensibility.Git;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using A = Privobex.Web.Controls.SimpleHtml.A;
using P = Privobex.Web.Controls.SimpleHtml.P;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Git;

/// <summary>
/// Viewing this page requires the Connections_ViewConnections task.
/// </summary>
[PageTitle("Commit Detail")]
[CanonicalUrl("/git/commit")]
[Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Connections_ViewConnections)]
internal sealed class CommitDetailsPage : BrowseRepositoryPageBase
{
    /// <summary>
    /// Bound from the query string. It is both the lookup target and the text shown as the commit
    /// ID.
    /// </summary>
    [QueryStringArgument]
    public string? Commit { get; set; }

    /// <summary>
    /// The page shows one fixed commit, so the base class's repository, branch, count and sync
    /// controls are turned off.
    /// </summary>
    protected override bool ShowRepositoryPicker => false;
    protected override bool ShowBranchPicker => false;
    protected override bool ShowCountPicker => false;
    protected override bool ShowRepositorySyncInfo => false;

    /// <summary>
    /// The Commit argument matches the property above, so a URL built here fills it. A null
    /// argument is passed through to BuildUrlBase as given.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId, string? branch = null, string? repository = null, string? commit = null) =>
        BuildUrlBase<CommitDetailsPage>(applicationId, Arg("Repository", repository), Arg("Branch", branch), Arg("Commit", commit));

    protected override async Task AddMainContentControlsAsync(ContentContainer mainContent, GitConnection connection)
    {
        // Only IDs longer than seven characters are cut for the title: "abcdef1234" becomes
        // "abcdef1". A null Commit compares false and stays null.
        var shortCommit = this.Commit?.Length > 7 ? this.Commit[..7] : this.Commit;
        this.Title = $"Commit {shortCommit} Details";
        GitCommitInfo? commitInfo = null;
        List<TreeEntryChange>? changes = null;
        // Any exception while opening or reading the repository is caught. It becomes an error box
        // with the exception message, and the method stops.
        try
        {
            using var repo = await connection.GetLocalRepositoryAsync();
            // The first entry is taken as the commit itself. A second entry, if any, is the base
            // for the change diff.
            var commits = repo.GetCommits(new GitBrowseTarget(GitBrowseTargetType.Commit, this.Commit)).ToList();
            if (commits.Count == 0)
            {
                mainContent.Controls.Add(
                    InfoBox.Error(
                        new H2("Commit Not Found"),
                        new P(
                            "The specified commit (",
                            new Element("code", this.Commit),
                            ") could not be found in ",
                            new Element("code", connection.ConnectionName),
                            "."
                        ),
                        new P("This could occur if the commit ID is invalid, or was pruned from the Git repository.")
                    )
                );
                // Returning here leaves only the not-found message on the page.
                return;
            }
            commitInfo = commits[0];
            // With a single entry there is no base. In that case changes stays null and the change
            // table renders with no rows.
            var originalCommit = commits.Count > 1 ? commits[1] : null;
            if (originalCommit is not null)
                changes = repo.GetTreeChanges(
                    new GitBrowseTarget(GitBrowseTargetType.Commit, commits[1].Hash),
                    new GitBrowseTarget(GitBrowseTargetType.Commit, commits[0].Hash)
                ).ToList();
        }
        catch (Exception ex)
        {
            mainContent.Controls.Add(
                InfoBox.Error(
                    new P(
                        "An unexpected error occurred while reading this commit (",
                        new Element("code", this.Commit),
                        ") from ",
                        new Element("code", connection.ConnectionName),
                        ":"
                    ),
                    new P(ex.Message)
                )
            );
            // Stopping here keeps commitInfo from being used while still null below.
            return;
        }
        // The hex hash is converted to bytes for the database query. With rowCount 1, at most one
        // build comes back, and it is used as the latest one.
        var builds = await DB.Builds_GetBuildsWithGitInfoAsync(this.ApplicationId, connection.ConnectionName, hash: Convert.FromHexString(commitInfo.Hash), rowCount: 1);
        var latestBuild = builds.FirstOrDefault();
        // The left column shows details and a create-build modal link, with the latest build
        // linked before it when one exists. The right column shows the message rendered as
        // Markdown, or "no comment" when blank, and the tags. The tag info box is visible only
        // when there are no tags. In the change table, Modified rows link to a diff popup and show
        // counts only when both are positive. For example, 3 additions and 2 deletions shows "3
        // additions, 2 deletions", while 3 and 0 shows "Modified". Other statuses show the path
        // and status name.
        AhControls.Add(
            mainContent.Controls,
            new TwoColumnContainer(
                new TitledContainer(
                    new TitledContainerHeading("Details"),
                    new Div(
                        new AhTable(
                            new AhTableRow("Commit ID: ", this.Commit),
                            new AhTableRow("Author Name: ", commitInfo?.AuthorName),
                            new AhTableRow("Author Email: ", commitInfo?.AuthorEmail),
                            new AhTableRow("Committed On: ", commitInfo is null ? string.Empty : WUtil.FormatUtcDateTime(commitInfo.Timestamp.ToUniversalTime().UtcDateTime)),
                            new AhTableRow(
                                "Latest Build: ",
                                latestBuild is null
                                  ? new Span(AhControls.ToModalLink(new A(CreateGitBuildPage.BuildUrl(this.ApplicationId, this.Branch, this.Commit, connection.ResourceInfo.SecureResource_Id), "[create]")))
                                  : new Span(
                                        new BuildHyperlink(latestBuild),
                                        " ",
                                        AhControls.ToModalLink(new A(CreateGitBuildPage.BuildUrl(this.ApplicationId, this.Branch, this.Commit, connection.ResourceInfo.SecureResource_Id), "[create]"))
                                    )
                            )
                        )
                    )
                ),
                new Div(
                    new TitledContainer(
                        new TitledContainerHeading("Comment", new GitServiceAjaxBrowseLink(connection, new GitBrowseTarget(GitBrowseTargetType.Commit, this.Commit))),
                        new Div(new LiteralHtml(string.IsNullOrWhiteSpace(commitInfo?.Message) ? "no comment" : MarkdownTextInput.ConvertToHtml(commitInfo.Message))) { Class = "comment" }
                    ),
                    new TitledContainer(
                        "Tags",
                        new Div(
                            commitInfo.Tags.Select(t => new GitTagBlock(t)),
                            new InfoBox("This commit is not associated with any tags.") { Visible = commitInfo.Tags.Length <= 0 }
                        )
                        {
                            Class = "tag-wrapper"
                        }
                    )
                )
            ),
            new TitledContainer(
                new TitledContainerHeading("Commit Changes", new A(BrowseFilesPage.BuildUrl(this.ApplicationId, branch: this.Branch, repository: this.Repository, commit: this.Commit), "view all files")),
                new AhTable((from c in changes ?? [] select c.Status == TreeEntryChangeStatus.Modified ? new AhTableRow(
                    new PopupHyperlink(CompareItemVersionsPage.BuildUrl(connection, c.CurrentEntry.Id, c.OldEntry.Id, c.Path), c.Path),
                    c.Additions > 0 && c.Deletions > 0 ? $"{ c.Additions } additions, { c.Deletions } deletions" : "Modified"
                ) : new AhTableRow(
                    c.Path,
                    c.Status.ToString()
                )).ToArray())
            )
        );
    }

    /// <summary>
    /// The base stylesheet is always included. The dark-mode sheet is added on top of it only when
    /// dark mode is on.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/git/commitdetailspage.cs.css"));
        if (this.IsDarkModeEnabled)
            this.IncludeClientResource(new StylesheetResource("/pages/git/commitdetailspage.cs.darkmode.css"));
    }
}
