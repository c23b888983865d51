/*
 * Immutable records carry Git commit, tree, branch and tag details, with constructors that copy
 * fields from LibGit2Sharp commits, tags and tag annotations, while RemoteGitRepoInfo rebuilds a
 * remote repository's branch list from database rows keyed by a secure resource id.
 */
using System.Collections.Immutable;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility.Git;

namespace Privobex.BuildMaster.Web.WebApplication.Git;

#nullable enable

#pragma warning disable CS8632

internal sealed record GitCommitInfo(
    string Hash,
    DateTimeOffset Timestamp,
    string AuthorName,
    string AuthorEmail,
    string Message,
    ImmutableArray<GitTagInfo> Tags
)
{
    /// <summary>
    /// Timestamp, name and email come from the commit's author, not its committer; the params tags
    /// are copied into an immutable array, which is empty when no tags are passed.
    /// </summary>
    public GitCommitInfo(
        LibGit2Sharp.Commit c,
        params GitTagInfo[] tags
    ) : this(
        c.Sha,
        c.Author.When,
        c.Author.Name,
        c.Author.Email,
        c.Message,
        [.. tags]
    )
    {
    }
}

internal sealed record GitTreeItem(string Id, string Name, bool Directory, GitCommitInfo LatestCommit);

internal sealed record GitBranchInfo(string Name, GitCommitInfo Commit, bool IsDefault)
{
    /// <summary>
    /// Measured against local current time: a commit 91 days old gives true, while one exactly 90.0
    /// days old gives false.
    /// </summary>
    public bool IsStale => DateTimeOffset.Now.Subtract(this.Commit.Timestamp).TotalDays > 90;
}

internal sealed record GitTagInfo(string Name, string FriendlyName, bool IsAnnotated, GitTagAnnotationInfo? Annotation = null)
{
    public GitTagInfo(LibGit2Sharp.Tag tag) : this(tag.CanonicalName, tag.FriendlyName, false)
    {
    }
}

internal sealed record GitTagAnnotationInfo(string Message, string? UserName = null, string? UserEmail = null, DateTimeOffset? AnnotatedOn = null)
{
    /// <summary>
    /// Tagger can be null, leaving user name, email and date null.
    /// </summary>
    public GitTagAnnotationInfo(LibGit2Sharp.TagAnnotation annotation) : this(
        Message: annotation.Message,
        UserName: annotation.Tagger?.Name,
        UserEmail: annotation.Tagger?.Email,
        AnnotatedOn: annotation.Tagger?.When
    )
    {
    }
}

public record RemoteGitRepoInfo(
    DateTime LastUpdated,
    IReadOnlyList<RemoteGitBranch> Branches
)
{
    public static RemoteGitRepoInfo? Load(int secureResourceId)
    {
        var (repository, branches) = DB.RemoteRepositories_GetRemoteRepository(secureResourceId);
        // No stored repository for this id yields null rather than an empty branch list.
        if (repository is null)
            return null;

        // Each branch row becomes a name paired with its commit hash wrapped as a GitObjectId.
        return new RemoteGitRepoInfo(repository.LastUpdated_Date, branches.Select(b => new RemoteGitBranch(b.GitBranch_Name, new GitObjectId(b.GitCommit_Hash))).ToList());
    }
}
