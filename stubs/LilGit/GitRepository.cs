// Stands in for the git engine LilGit, which no registry serves: a repository with its branch heads and tags, object
// lookup, commit history, clone and fetch, with only the members that the web application's git backend calls. The
// work is handed on to LibGit2Sharp (libgit2). A clone is a bare repository whose remote "origin" maps the remote's
// branches straight onto refs/heads (no refs/remotes), so the web application tells such a folder apart from one of
// its LibGit2Sharp backend. Transport, credentials and certificate checks are libgit2's own; the HttpClient factory
// of GitRemoteConnectionInfo is kept for callers but libgit2 does not take it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using LibGit2Sharp;

namespace LilGit;

public sealed record GitRemoteConnectionInfo(string Url, string? UserName, string? Password, Func<HttpClient>? CreateHttpClient);

/// <summary>Progress of received objects: current, total and bytes received so far.</summary>
public delegate void GitTransferProgress(int current, int total, long receivedBytes);

public sealed record GitFetchOptions(GitRemoteConnectionInfo Remote, GitTransferProgress? Progress = null, Action<string>? Message = null);

public sealed record GitCloneOptions(GitRemoteConnectionInfo Remote, string LocalPath, GitTransferProgress? Progress = null, Action<string>? Message = null);

public sealed class GitRepository : IDisposable
{
    private const string OriginName = "origin";
    private static readonly string[] MirrorRefSpecs = ["+refs/heads/*:refs/heads/*", "+refs/tags/*:refs/tags/*"];
    private readonly Repository repository;
    private Dictionary<string, GitSha1ObjectId>? heads;
    private Dictionary<string, GitSha1ObjectId>? tags;

    public GitRepository(string localPath)
    {
        this.repository = new Repository(localPath);
    }

    /// <summary>Branch name (without refs/heads/) to the id of the commit at its tip.</summary>
    public IReadOnlyDictionary<string, GitSha1ObjectId> Heads => this.heads ??= this.ReadRefs("refs/heads/");
    /// <summary>Tag name (without refs/tags/) to the id of the commit it names; annotated tags are peeled.</summary>
    public IReadOnlyDictionary<string, GitSha1ObjectId> Tags => this.tags ??= this.ReadRefs("refs/tags/");

    public static bool IsRepository(string localPath) => Repository.IsValid(localPath);
    public static bool HasRemoteRefs(string localPath)
    {
        using var repo = new Repository(localPath);
        return repo.Refs.Any(r => r.CanonicalName.StartsWith("refs/remotes/", StringComparison.Ordinal));
    }

    /// <summary>Makes a bare repository at the options' path (whatever was there is removed) and fetches every branch and tag of the remote into it.</summary>
    public static async Task CloneAsync(GitCloneOptions options, CancellationToken cancellationToken)
    {
        if (Directory.Exists(options.LocalPath))
            Directory.Delete(options.LocalPath, true);

        Repository.Init(options.LocalPath, isBare: true);
        using var repo = new GitRepository(options.LocalPath);
        repo.repository.Network.Remotes.Add(OriginName, options.Remote.Url, MirrorRefSpecs[0]);
        await repo.FetchAsync(new GitFetchOptions(options.Remote, options.Progress, options.Message), cancellationToken).ConfigureAwait(false);
    }

    public string? GetRemoteUrl(string name) => this.repository.Network.Remotes[name]?.Url;

    /// <summary>Fetches the remote's branches onto refs/heads and its tags onto refs/tags; branches deleted there are deleted here.</summary>
    public Task FetchAsync(GitFetchOptions options, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            Credentials credentials = string.IsNullOrEmpty(options.Remote.UserName)
                ? new DefaultCredentials()
                : new UsernamePasswordCredentials { Username = options.Remote.UserName, Password = options.Remote.Password };

            var fetchOptions = new FetchOptions
            {
                CredentialsProvider = (_, _, _) => credentials,
                TagFetchMode = TagFetchMode.None,
                Prune = true,
                OnTransferProgress = p =>
                {
                    options.Progress?.Invoke(p.ReceivedObjects, p.TotalObjects, p.ReceivedBytes);
                    return !cancellationToken.IsCancellationRequested;
                },
                OnProgress = m =>
                {
                    options.Message?.Invoke(m);
                    return !cancellationToken.IsCancellationRequested;
                }
            };

            // The remote of that URL is fetched by its name, so that branches it no longer has are pruned here.
            var remote = this.repository.Network.Remotes.FirstOrDefault(r => r.Url == options.Remote.Url)?.Name ?? options.Remote.Url;
            Commands.Fetch(this.repository, remote, MirrorRefSpecs, fetchOptions, null);
            this.heads = null;
            this.tags = null;
            cancellationToken.ThrowIfCancellationRequested();
        }, cancellationToken);
    }

    public bool TryGetObject<T>(in GitSha1ObjectId id, out T obj) where T : GitObject
    {
        obj = null!;
        if (id.IsEmpty)
            return false;

        var found = this.repository.Lookup(new ObjectId(id.ToString()));
        GitObject? result = found switch
        {
            Commit c => new GitCommit(c),
            Tree t => new GitTree(t),
            Blob b => new GitBlob(b),
            _ => null
        };
        if (result is T typed)
        {
            obj = typed;
            return true;
        }

        return false;
    }

    public T GetObject<T>(in GitSha1ObjectId id) where T : GitObject
    {
        if (!this.TryGetObject(id, out T obj))
            throw new KeyNotFoundException($"The repository holds no {typeof(T).Name} with id {id}.");
        return obj;
    }

    /// <summary>Every commit reachable from the given one (all parents), newest first, without the commit itself.</summary>
    public IEnumerable<GitCommit> GetCommitHistory(GitCommit head)
    {
        var filter = new CommitFilter
        {
            IncludeReachableFrom = new ObjectId(head.Id.ToString()),
            SortBy = CommitSortStrategies.Topological | CommitSortStrategies.Time
        };

        foreach (var commit in this.repository.Commits.QueryBy(filter))
        {
            var converted = new GitCommit(commit);
            if (converted.Id != head.Id)
                yield return converted;
        }
    }

    public void Dispose() => this.repository.Dispose();

    private Dictionary<string, GitSha1ObjectId> ReadRefs(string prefix)
    {
        var refs = new Dictionary<string, GitSha1ObjectId>();
        foreach (var reference in this.repository.Refs)
        {
            if (!reference.CanonicalName.StartsWith(prefix, StringComparison.Ordinal))
                continue;

            var target = reference.ResolveToDirectReference()?.Target;
            while (target is TagAnnotation annotation)
                target = annotation.Target;

            if (target is Commit commit)
                refs[reference.CanonicalName[prefix.Length..]] = GitSha1ObjectId.Parse(commit.Sha);
        }

        return refs;
    }
}
