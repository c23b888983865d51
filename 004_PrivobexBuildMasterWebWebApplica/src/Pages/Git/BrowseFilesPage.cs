/*
 * Renders a listing of the files and folders in a Git repository connection at a chosen commit,
 * tag or branch, with the latest commit for each entry and a rendered readme below the table.
 * Optional query-string properties select what is shown. The main-content override receives the
 * connection and resolves a browse target in the order commit, tag, branch, then the default
 * branch. Folder links and the parent link are built through BuildUrl, so the current selection
 * carries over as the user navigates.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.Extensibility.Git;
using Privobex.IO;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Git
{
    [PageTitle("Browse Files in Git")]
    [CanonicalUrl("/git/browse")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Connections_ViewConnections)]
    [ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.Overview)]
    internal sealed class BrowseFilesPage : BrowseRepositoryPageBase
    {
        [QueryStringArgument(IsOptional = true)]
        public string Commit { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string Tag { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string Path { get; set; }


        /// <summary>
        /// The repository and branch pickers appear only when no commit is selected.
        /// </summary>
        protected override bool ShowRepositoryPicker => string.IsNullOrEmpty(this.Commit);
        protected override bool ShowBranchPicker => string.IsNullOrEmpty(this.Commit);

        public static string BuildUrl(ApplicationId applicationId, string branch = null, string repository = null, string commit = null, string tag = null, string path = null)
        {
            // Each value is passed under its property's name via nameof, so the resulting query
            // string binds back to the properties above.
            return BuildMasterSimplePage.BuildUrlBase<BrowseFilesPage>(applicationId, Arg(nameof(Repository), repository), Arg(nameof(Branch), branch), Arg(nameof(Commit), commit), Arg(nameof(Tag), tag), Arg(nameof(Path), path));
        }

        protected override async Task AddMainContentControlsAsync(ContentContainer mainContent, GitConnection connection)
        {
            var sectionTitle = "Browsing " + connection.ConnectionName;

            if (!string.IsNullOrEmpty(this.Commit))
            {
                // The title shows only the first seven characters of the commit value.
                sectionTitle += " at " + this.Commit.Substring(0, 7);
            }
            else if (!string.IsNullOrEmpty(this.Tag))
            {
                sectionTitle += " at tag " + this.Tag;
            }
            else if (!string.IsNullOrEmpty(this.Branch))
            {
                sectionTitle += " (" + this.Branch + ")";
            }

            // The precedence matches the title logic above: a commit wins over a tag, and a tag
            // wins over a branch.
            var target = default(GitBrowseTarget);
            if (!string.IsNullOrEmpty(this.Commit))
                target = new GitBrowseTarget(GitBrowseTargetType.Commit, this.Commit);
            else if (!string.IsNullOrEmpty(this.Tag))
                target = new GitBrowseTarget(GitBrowseTargetType.Tag, this.Tag);
            else if (!string.IsNullOrEmpty(this.Branch))
                target = new GitBrowseTarget(GitBrowseTargetType.Branch, this.Branch);
            else
            {
                // With nothing selected, the branch marked as default is used. If no branch has
                // that flag, this throws, even when other branches exist.
                target = new GitBrowseTarget(GitBrowseTargetType.Branch, (await connection.GetBranchesAsync().FirstOrDefaultAsync(b => b.IsDefault)
                    ?? throw new InvalidOperationException("no branches"))
                    .Name);
            }

            var table = new AhTable(
                new AhTableHeaderRow(
                    new AhTableHeaderCell("Name") { ColumnSpan = 2 },
                    "Last Commit"
                )
            )
            {
                Classes = { "git-files-table" }
            };

            var filesPresent = false;

            // The parent directory feeds the "../" link. That link is added only when a path is
            // set, so the root listing has no up link.
            var parentPath = PathEx.GetDirectoryName(this.Path);
            if (!string.IsNullOrWhiteSpace(this.Path))
            {
                table.AddRow(new AhTableCell(new A(BrowseFilesPage.BuildUrl(this.ApplicationId, this.Branch, this.Repository, this.Commit, this.Tag, parentPath), "../")) { ColumnSpan = 4 });
            }

            // The repository is disposed when the method ends, which is after the readme blob is
            // read further down.
            using var repo = await connection.GetLocalRepositoryAsync();
            GitTreeItem readme = null;
            // Sorting descending on Directory puts folders (true) before files, and each group is
            // then ordered by name.
            foreach (var file in repo.GetTree(target, this.Path).OrderByDescending(f => f.Directory).ThenBy(f => f.Name))
            {
                // The readme match ignores case. If several entries match, the last one in sort
                // order is used.
                if (file.Name.Equals("readme.md", StringComparison.OrdinalIgnoreCase))
                    readme = file;

                filesPresent = true;
                table.AddRow(
                    new object[]
                    {
                        file.Directory ? new Span { Class = "script-icon dir" } : new Span { Class = "script-icon file" },
                        file.Directory ? new A(BrowseFilesPage.BuildUrl(this.ApplicationId, this.Branch, this.Repository, this.Commit, this.Tag, PathEx.Combine('/', this.Path ?? "", file.Name)), file.Name + '/')
                                       : new PopupHyperlink(ViewFilePage.BuildUrl(connection, file.Id, file.Name), file.Name),
                        file.LatestCommit != null ? new GitCommitSummary(this.ApplicationId, this.Repository, file.LatestCommit, this.Branch)
                            {
                                IncludeMessage = true
                            }
                            : ""
                    }
                );
            }

            // The filesPresent flag is set only inside the loop, so an empty tree gets this
            // placeholder row.
            if (!filesPresent)
            {
                table.AddRow("No files.");
            }

            mainContent.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading(sectionTitle, connection.AhCache.RepositoryUrl == null ? "" : new A(connection.AhCache.RepositoryUrl, "browse repository on " + connection.Service?.ServiceName)),
                    table,
                    new TitledContainer(readme?.Name ?? string.Empty, new Div(readme == null ? string.Empty : new LiteralHtml(MarkdownTextInput.ConvertToHtml(repo.ReadBlobAsString(readme.Id)))))
                )
            );
        }

        protected override void AddSideBySideResources()
        {
            IncludeClientResource(new StylesheetResource("/pages/git/browsefilespage.cs.css"));
            // The dark-mode stylesheet is included in addition to the base stylesheet, not in
            // place of it.
            if (IsDarkModeEnabled)
                IncludeClientResource(new StylesheetResource("/pages/git/browsefilespage.cs.darkmode.css"));
        }
    }
}
