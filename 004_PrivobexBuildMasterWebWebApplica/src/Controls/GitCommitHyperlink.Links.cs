using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Git;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

partial class GitCommitHyperlink
{
    public GitCommitHyperlink(Builds_Extended build) : this(build.Application_Id, build.GitRepository_Name, build.GitCommit?.ToString(), build.GitBranch_Name)
    {
    }
    /// <summary>
    /// Links to the commit's details page; the text is the commit's short hash (its first seven digits).
    /// </summary>
    public GitCommitHyperlink(ApplicationId applicationId, string repositoryName, string hash, string? branch = null)
        : base(CommitDetailsPage.BuildUrl(applicationId, branch, repositoryName, hash), hash is { Length: > 7 } ? hash[..7] : hash)
    {
    }
}
