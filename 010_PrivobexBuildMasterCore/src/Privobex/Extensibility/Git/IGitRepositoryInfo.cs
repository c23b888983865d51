namespace Privobex.Extensibility.Git
{
    /// <summary>
    /// Where a repository is: the URL to clone it from, the page to browse it at (if any), and its default branch (if known).
    /// </summary>
    public interface IGitRepositoryInfo
    {
        string RepositoryUrl { get; }
        string BrowseUrl { get; }
        string DefaultBranch { get; }

        /// <summary>
        /// The page that shows the repository at a branch, tag or commit; a repository that knows no such page for a
        /// target gives its own browse page.
        /// </summary>
        string GetBrowseUrlForTarget(GitBrowseTarget target) => this.BrowseUrl;
    }

    public sealed record GitRepositoryInfo(string RepositoryUrl, string BrowseUrl = null, string DefaultBranch = null) : IGitRepositoryInfo;
}
