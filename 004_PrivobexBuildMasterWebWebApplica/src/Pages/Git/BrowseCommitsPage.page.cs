/*
 * Shows a paged table of the commits on one branch or tag of a Git connection, with each commit's
 * tags, its matching build and a link to start a new build. The main-content override resolves the
 * branch and loads the branch's builds once. The table then calls a local row iterator for each
 * page, which opens the local repository and reads only that page's commits.
 */
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Git;
using Privobex.BuildMaster.Web.WebApplication._WIP.Controls;
using Privobex.Extensibility.Git;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Git;

[PageTitle("Git Commits"), CanonicalUrl("/git/commits")]
[SecuredTaskRequired(BuildMasterSecuredTask.Connections_ViewConnections)]
internal sealed class BrowseCommitsPage : BrowseRepositoryPageBase
{
    protected override bool ShowCountPicker => false;
    /// <summary>
    /// The repository picker appears only when no repository was given in the query string.
    /// </summary>
    protected override bool ShowRepositoryPicker => this.Repository == null;

    /// <summary>
    /// Optional tag name; when it is not blank, commits are read from this tag instead of the
    /// branch.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? Tag { get; set; }

    /// <summary>
    /// Empty arguments are passed to the base URL builder along with set ones, so a commit row's
    /// tag links keep the same repository and branch.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId, string? repository = null, string? branch = null, string? tag = null) => BuildUrlBase<BrowseCommitsPage>(
        applicationId,
        Arg(nameof(Repository), repository),
        Arg(nameof(Branch), branch),
        Arg(nameof(Tag), tag)
    );

    protected override async Task AddMainContentControlsAsync(ContentContainer mainContent, GitConnection connection)
    {
        // With no branch in the query string, the connection's default branch is used, and an
        // InvalidOperationException is thrown if no branch is marked as default.
        var branch = !string.IsNullOrEmpty(this.Branch)
            ? this.Branch
            : (await connection.GetBranchesAsync().FirstOrDefaultAsync(b => b.IsDefault) ?? throw new InvalidOperationException("no branches")).Name;

        // Builds are fetched once, before the table asks for rows, so every page is matched
        // against the same list.
        var builds = await DB.Builds_GetBuildsWithGitInfoAsync(this.ApplicationId, connection.ConnectionName, branch, null);

        async IAsyncEnumerable<AhTableRow> getRowsAsync(AhTableFilter input, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var repository = await connection.GetLocalRepositoryAsync(cancellationToken);
            // The using block disposes the repository when the row enumeration ends or is
            // abandoned.
            using (repository)
            {
                var target = string.IsNullOrWhiteSpace(this.Tag)
                    ? new GitBrowseTarget(GitBrowseTargetType.Branch, branch)
                    : new GitBrowseTarget(GitBrowseTargetType.Tag, this.Tag);

                // Paging falls back to skip 0 and take 50; for example, Skip 50 with no Take reads
                // commits 51 to 100.
                foreach (var c in repository.GetCommits(target, skip: input.Skip ?? 0, take: input.Take ?? 50))
                {
                    // Hashes are compared without regard to case; if several builds match, the
                    // last one in the fetched list is shown.
                    var build = builds.Where(b => b.GitCommit.HasValue && b.GitCommit.ToString().Equals(c.Hash, StringComparison.OrdinalIgnoreCase)).LastOrDefault();
                    yield return new AhTableRow(
                        new GitCommitHyperlink(this.ApplicationId, this.Repository, c.Hash, branch),
                        new AhTableCell(
                            new Div(c.Message),
                            new Div(new I(WUtil.FormatFriendlyUserActionTime(c.AuthorName, c.Timestamp.UtcDateTime)))
                        ),
                        new AhTableCell(c.Tags.Select(t => new GitTagBlock(t, BrowseCommitsPage.BuildUrl(this.ApplicationId, this.Repository, branch, t.Name)))),
                        build is not null
                        ? new BuildHyperlink(build)
                        : new I("no build"),
                        new AhTableCell(
                            Privobex.Web.Controls.AhControls.ToModalLink(
                                new A(CreateGitBuildPage.BuildUrl(this.ApplicationId, branch, c.Hash, connection.ResourceInfo.SecureResource_Id))
                                {
                                    Class = "icon run",
                                    Title = "Create new build"
                                }
                            )
                        )
                        {
                            // Keeps the action column narrow, with its icon aligned to the right.
                            Style = "width: 20px; text-align: right;"
                        }
                    );
                }
            }
        }

        var commits = new AhTable
        {
            AllowPaging = true,
            Classes = { "commits-table" },
            EmptyRowMessage = "No commits.",
            GetRowsAsync = (input, cancellationToken) => getRowsAsync(input, cancellationToken)
        };

        // A tag is shown without its "refs/tags/" prefix, so "refs/tags/v1" appears as "(tag:
        // v1)".
        mainContent
            .Add(
                new TitledContainer(
                    new TitledContainerHeading(
                        $"Browsing {connection.ConnectionName} Commits " + (this.Tag is not null ? $"(tag: {this.Tag.Replace("refs/tags/", "")})" : $"(branch: {branch})"),
                        new A(BrowseFilesPage.BuildUrl(this.ApplicationId, this.Branch, this.Repository, null, this.Tag), "view all files")
                    ),
                    commits
                )
            );

    }

    protected override void AddSideBySideResources()
    {
        // Adds the page's own stylesheet, which holds the styles for the commits-table class.
        this.IncludeClientResource(new StylesheetResource("/pages/git/browsecommitspage.cs.css"));
    }
}
