/*
 * Keeps one local copy of each remote Git repository under a temp folder, keyed by secure resource
 * id, and answers branch, commit, tree, blob and diff queries against it. A static dictionary
 * holds one LocalRepo entry per id, which carries a reader/writer lock, the last sync error, a
 * sync-in-progress flag and the latest progress message. Sync, delete and cache writes take the
 * write side of that lock. OpenAsync takes the read side and hands it to an instance that keeps it
 * until Dispose. Every query opens the repository on disk through the backend chosen when the
 * entry was first created, either LibGit2Sharp or LilGit, and maps the results to GitCommitInfo,
 * GitTreeItem and TreeEntryChange. A sibling "ahcache.json" file stores the default branch,
 * connection status and last sync time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using DiffPlex;
using DiffPlex.DiffBuilder;
using Privobex.Extensibility.Git;
using Privobex.IO;
using LibGit2Sharp;
using LilGit;
using Tag = LibGit2Sharp.Tag;
using DiffChangeType = DiffPlex.DiffBuilder.Model.ChangeType;

namespace Privobex.BuildMaster.Web.WebApplication.Git;

internal sealed class GitLocalRepo : IDisposable
{
    /// <summary>
    /// Shared by all instances and all callers for the life of the process. Entries are added
    /// through GetOrAdd and never removed here, so DeleteAsync keeps an entry's lock, error and
    /// message even after its folder is gone.
    /// </summary>
    private static readonly ConcurrentDictionary<int, LocalRepo> localRepos = [];
    /// <summary>
    /// The read side of the entry's lock, held for this object's whole lifetime and released only
    /// by Dispose.
    /// </summary>
    private AhReaderWriterLock.AcquiredReader acquiredReader;

    /// <summary>
    /// Private so that instances come only from OpenAsync, which has already put an entry for this
    /// id into localRepos and acquired its read lock.
    /// </summary>
    private GitLocalRepo(int secureResourceId, AhReaderWriterLock.AcquiredReader acquiredReader)
    {
        this.SecureResourceId = secureResourceId;
        this.acquiredReader = acquiredReader;
        this.LocalPath = GetLocalPath(secureResourceId);
    }

    public int SecureResourceId { get; }
    public string LocalPath { get; }

    /// <summary>
    /// Indexes the dictionary directly and would throw KeyNotFoundException for an id without an
    /// entry; OpenAsync guarantees the entry exists.
    /// </summary>
    private LocalRepo MyLocalRepo => localRepos[this.SecureResourceId];

    /// <summary>
    /// The caller must dispose the result to release the read lock. Under a race, GetOrAdd can run
    /// CreateLocalRepo more than once, but only one LocalRepo is stored and returned. The backend
    /// therefore stays fixed for that id from the first call onward, and later configuration
    /// changes have no effect on it.
    /// </summary>
    public static async ValueTask<GitLocalRepo> OpenAsync(Data.Tables.SecureResources resourceInfo, CancellationToken cancellationToken = default)
    {
        var localRepo = localRepos.GetOrAdd(resourceInfo.SecureResource_Id, _ => CreateLocalRepo(resourceInfo));
        var id = resourceInfo.SecureResource_Id;
        var acquiredReader = await localRepo.Lock.AcquireReadAsync(cancellationToken).ConfigureAwait(false);
        return new GitLocalRepo(id, acquiredReader);
    }
    /// <summary>
    /// Removes the whole local folder, including ahcache.json, under the write lock. An entry is
    /// created first if none exists, so the lock is always available to take.
    /// </summary>
    public static async Task DeleteAsync(Data.Tables.SecureResources resourceInfo, CancellationToken cancellationToken = default)
    {
        var localPath = GetLocalPath(resourceInfo.SecureResource_Id);
        var status = localRepos.GetOrAdd(resourceInfo.SecureResource_Id, _ => CreateLocalRepo(resourceInfo));
        await status.Lock.AcquireWriteAsync(cancellationToken);
        // The finally releases the write lock even when the delete throws, so later readers and
        // writers are not blocked forever.
        try
        {
            DirectoryEx.Delete(localPath);
        }
        finally
        {
            status.Lock.ReleaseWrite();
        }
    }
    /// <summary>
    /// Writes the cache under the write lock so the file is not replaced while an instance holds
    /// the read lock on the same entry.
    /// </summary>
    public static async Task WriteAhCacheAsync(Data.Tables.SecureResources resourceInfo, GitRepositoryAhCache cache, CancellationToken cancellationToken = default)
    {
        var status = localRepos.GetOrAdd(resourceInfo.SecureResource_Id, _ => CreateLocalRepo(resourceInfo));
        await status.Lock.AcquireWriteAsync(cancellationToken);
        try
        {
            WriteAhCacheInternal(resourceInfo.SecureResource_Id, cache);
        }
        finally
        {
            status.Lock.ReleaseWrite();
        }
    }
    /// <summary>
    /// Takes no lock at all. A missing file, unreadable JSON or a null result from deserialization
    /// all yield a new default GitRepositoryAhCache, so callers never get null.
    /// </summary>
    public static GitRepositoryAhCache ReadAhCache(int secureResourceId)
    {
        var ahCacheFile = Path.Combine(GetLocalPath(secureResourceId), "ahcache.json");
        GitRepositoryAhCache? cache = null;
        try
        {
            if (File.Exists(ahCacheFile))
            {
                using var stream = File.OpenRead(ahCacheFile);
                cache = JsonSerializer.Deserialize(stream, AhCacheJsonContext.Default.GitRepositoryAhCache);
            }
        }
        catch
        {
        }

        return cache ?? new GitRepositoryAhCache();
    }
    /// <summary>
    /// Runs one sync under the write lock in this order: clear the previous error, fetch or clone,
    /// pick a default branch if none is known, then record the status. Failures of the fetch, clone
    /// and branch selection are stored in Error rather than thrown. Exceptions from the database
    /// update or the cache write in the finally block still propagate, after the lock is released.
    /// </summary>
    public static async Task PerformSyncAsync(Data.Tables.SecureResources resourceInfo, IGitRepositoryInfo info, string? username, string? password, bool ignoreCertificateErrors, CancellationToken cancellationToken)
    {
        var localRepo = localRepos.GetOrAdd(resourceInfo.SecureResource_Id, _ => CreateLocalRepo(resourceInfo));
        await localRepo.Lock.AcquireWriteAsync(cancellationToken);
        try
        {
            localRepo.Error = null;
            // The cache starts from the repository info. DefaultBranch is filled in below only
            // when that info leaves it empty.
            var ahcache = new GitRepositoryAhCache(info);

            var localPath = GetLocalPath(resourceInfo.SecureResource_Id);
            try
            {
                await localRepo.FetchOrCloneAsync(info.RepositoryUrl, localPath, username, password, ignoreCertificateErrors, cancellationToken);
                if (string.IsNullOrEmpty(ahcache.DefaultBranch))
                {
                    var branches = localRepo.GetBranches(localPath).ToList();
                    // The branches are value tuples, so FirstOrDefault with no match yields a
                    // default tuple whose Name is null, and ?? moves on. The order is "master",
                    // then "main", then the first branch listed. For example, [dev, main] gives
                    // "main". With no branches at all the result is null.
                    var defaultishBranch = branches.FirstOrDefault(b => b.Name == "master").Name
                        ?? branches.FirstOrDefault(b => b.Name == "main").Name
                        ?? branches.FirstOrDefault().Name;

                    ahcache.DefaultBranch = defaultishBranch;
                }
            }
            catch (Exception ex)
            {
                // Stored on the shared entry so GetRepositoryStatus can report the failure to
                // other callers.
                localRepo.Error = ex;
            }
            finally
            {
                // Runs on success and on failure, so the cache file is rewritten after every sync
                // attempt with a fresh LastCached time.
                ahcache.LastCached = DateTime.UtcNow;
                if (localRepo.Error == null)
                {
                    ahcache.ConnectionStatus = GitConnectionStatus.OK;
                    // Runs only when the sync succeeded. It opens the repository again and stores
                    // each branch name with its tip hash converted to raw bytes.
                    BuildMaster.Data.DB.RemoteRepositories_UpdateRemoteRepository(
                        resourceInfo.SecureResource_Id,
                        localRepo.GetBranches(localPath).Select(r => new Data.TableTypes.RemoteRepositoryBranchData()
                        {
                            GitBranch_Name = r.Name,
                            GitCommit_Hash = new GitObjectId(r.Commit.Hash).ToArray()
                        })
                    );
                }
                else
                {
                    ahcache.ConnectionStatus = GitConnectionStatus.RemoteError;
                    ahcache.ConnectionMessage = localRepo.Error.Message;
                }

                // Uses the internal writer directly, because this method already holds the write
                // lock that WriteAhCacheAsync would try to take.
                WriteAhCacheInternal(resourceInfo.SecureResource_Id, ahcache);
            }

        }
        finally
        {
            localRepo.Lock.ReleaseWrite();
        }

    }
    /// <summary>
    /// Reads the shared entry without any lock. An id that has never been seen returns no message,
    /// no error and completed = true. Otherwise completed is simply the inverse of SyncInProgress.
    /// </summary>
    public static (string? status, Exception? exception, bool completed) GetRepositoryStatus(int secureResourceId)
    {
        if (localRepos.TryGetValue(secureResourceId, out var repo))
        {
            return (repo.LatestMessage, repo.Error, !repo.SyncInProgress);
        }


        return (null, null, true);
    }

    /// <summary>
    /// Sums the byte sizes of every file under the folder, recursively, and returns 0 when the
    /// folder does not exist.
    /// </summary>
    public long ComputeSize() => ComputeSizeInternal(this.LocalPath);
    /// <summary>
    /// An iterator, so the branch list is read only when enumeration starts. The default is chosen
    /// in this order: the given name, "master", "main", then the first branch. For example, with
    /// defaultBranchName "develop" and branches [feature, main], only main is flagged as default.
    /// </summary>
    public IEnumerable<GitBranchInfo> GetBranches(string defaultBranchName)
    {
        var branches = this.MyLocalRepo.GetBranches(this.LocalPath).ToList();
        var defaultishBranch = branches.FirstOrDefault(b => b.Name == defaultBranchName).Name
            ?? branches.FirstOrDefault(b => b.Name == "master").Name
            ?? branches.FirstOrDefault(b => b.Name == "main").Name
            ?? branches.FirstOrDefault().Name;

        foreach (var (branchName, commitHead) in branches)
        {
            yield return new GitBranchInfo(branchName, commitHead, branchName == defaultishBranch);
        }
    }
    /// <summary>
    /// These calls open the repository on disk each time. The enumerable ones open it only when
    /// enumeration begins and close it when enumeration ends, so enumerating after Dispose runs
    /// outside the read lock.
    /// </summary>
    public IEnumerable<GitCommitInfo> GetCommits(GitBrowseTarget latest, GitBrowseTarget? until = null, int? skip = null, int? take = null) => this.MyLocalRepo.GetCommits(this.LocalPath, latest, until, skip, take);
    public GitCommitInfo? GetCommit(string hash) => this.MyLocalRepo.GetCommit(this.LocalPath, hash);
    public IEnumerable<GitTreeItem> GetTree(GitBrowseTarget target, string? path = null) => this.MyLocalRepo.GetTree(this.LocalPath, target, path);
    public string ReadBlobAsString(string blobId) => this.MyLocalRepo.ReadBlobAsString(this.LocalPath, blobId);
    /// <summary>
    /// The returned stream keeps its own repository open, and that repository is closed only when
    /// the stream is disposed.
    /// </summary>
    public Stream OpenBlob(string blobId) => this.MyLocalRepo.OpenBlob(this.LocalPath, blobId);
    public GitTreeItem? GetTreeItem(string objectId, string branch) => this.MyLocalRepo.GetTreeItem(this.LocalPath, objectId, branch);
    public IEnumerable<TreeEntryChange> GetTreeChanges(GitBrowseTarget oldTarget, GitBrowseTarget newTarget) => this.MyLocalRepo.GetTreeChanges(this.LocalPath, oldTarget, newTarget);
    public void TraverseTree(GitBrowseTarget target, TraverseGitTreeFile callback) => this.MyLocalRepo.TraverseTree(this.LocalPath, target, callback);

    /// <summary>
    /// Releases only the read lock. The shared entry and the files on disk are left untouched.
    /// </summary>
    public void Dispose()
    {
        this.acquiredReader.Dispose();
    }

    /// <summary>
    /// LilGit is used when the global web setting is on or the owning application's configuration
    /// asks for it. A missing application or configuration counts as false.
    /// </summary>
    private static LocalRepo CreateLocalRepo(Data.Tables.SecureResources resourceInfo)
    {
        var useLilGit = BuildMasterConfig.Web.UseNewGitBackend
            || (ApplicationCache.GetApplication((ApplicationId)resourceInfo.Application_Id)?.ApplicationConfiguration?.UseLilGit ?? false);

        if (!useLilGit)
        {
            return new LocalRepo<LibGitSharpBackend>();
        }

        return new LocalRepo<LilGitBackend>();
    }
    private static long ComputeSizeInternal(string localPath)
    {
        var directory = new DirectoryInfo(localPath);
        if (directory.Exists)
        {
            return directory.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }

        return 0L;
    }
    /// <summary>
    /// For example, id 42 maps to WebTempPath/git-repos/r42. The repository and ahcache.json both
    /// live in that folder.
    /// </summary>
    private static string GetLocalPath(int secureResourceId) => Path.Combine(BuildMasterConfig.System.WebTempPath, "git-repos", $"r{secureResourceId}");
    /// <summary>
    /// Creates the folder first, because the cache is also written after a failed first clone, when
    /// the folder may not exist yet. File.Create truncates any existing cache file.
    /// </summary>
    private static void WriteAhCacheInternal(int secureResourceId, GitRepositoryAhCache cache)
    {
        var localPath = GetLocalPath(secureResourceId);
        Directory.CreateDirectory(localPath);
        using var stream = File.Create(Path.Combine(localPath, "ahcache.json"));
        JsonSerializer.Serialize(stream, cache, AhCacheJsonContext.Default.GitRepositoryAhCache);
    }

    /// <summary>
    /// Per-resource state shared by every caller, plus backend-neutral operations. Each operation
    /// receives the local path and opens the repository itself, so nothing stays open between
    /// calls.
    /// </summary>
    private abstract class LocalRepo
    {
        public Exception? Error { get; set; }
        /// <summary>
        /// Created once for each entry and shared by every reader and writer of that resource id.
        /// </summary>
        public AhReaderWriterLock Lock { get; } = new();
        public abstract string LatestMessage { get; }
        public bool SyncInProgress { get; protected set; }

        public abstract Task FetchOrCloneAsync(string url, string localPath, string? username, string? password, bool ignoreCertificateCheck, CancellationToken cancellationToken);
        public abstract IEnumerable<(string Name, GitCommitInfo Commit)> GetBranches(string localPath);
        public abstract IEnumerable<GitCommitInfo> GetCommits(string localPath, GitBrowseTarget latest, GitBrowseTarget? until = null, int? skip = null, int? take = null);
        public abstract GitCommitInfo? GetCommit(string localPath, string hash);
        public abstract IEnumerable<GitTreeItem> GetTree(string localPath, GitBrowseTarget target, string? path = null);
        public abstract string ReadBlobAsString(string localPath, string blobId);
        public abstract Stream OpenBlob(string localPath, string blobId);
        public abstract GitTreeItem? GetTreeItem(string localPath, string objectId, string branch);
        public abstract IEnumerable<TreeEntryChange> GetTreeChanges(string localPath, GitBrowseTarget oldTarget, GitBrowseTarget newTarget);

        public abstract void TraverseTree(string localPath, GitBrowseTarget target, TraverseGitTreeFile callback);
    }

    /// <summary>
    /// Dispatches to the backend through the static abstract members of IGitRepoBackend
    /// (IsRepository, Open, CloneAsync), so the backend is fixed by the type argument instead of by
    /// a stored instance.
    /// </summary>
    private sealed class LocalRepo<TRepo> : LocalRepo
        where TRepo : IGitRepoBackend<TRepo>
    {

        /// <summary>
        /// Volatile because progress callbacks write this value during a sync while
        /// GetRepositoryStatus may read it on another thread.
        /// </summary>
        private volatile string? latestMessage;

        /// <summary>
        /// An existing repository is fetched and anything else is cloned. A fetch goes to the
        /// remote stored in the repository and does not use the url argument, so only a fresh clone
        /// picks up a changed URL. The finally clears SyncInProgress even on failure or
        /// cancellation.
        /// </summary>
        public override async Task FetchOrCloneAsync(string url, string localPath, string? username, string? password, bool ignoreCertificateCheck, CancellationToken cancellationToken)
        {
            this.SyncInProgress = true;
            try
            {
                // For the LilGit backend, IsRepository is also false when HasRemoteRefs is true,
                // so such a folder takes the clone path instead of being fetched.
                if (TRepo.IsRepository(localPath))
                {
                    using var repo = TRepo.Open(localPath);
                    await repo.FetchAsync(username, password, ignoreCertificateCheck, this.HandleProgress, cancellationToken);
                }
                else
                {
                    await TRepo.CloneAsync( url, localPath, username, password, ignoreCertificateCheck, this.HandleProgress, cancellationToken);
                }
            }
            finally
            {
                this.SyncInProgress = false;
            }
        }

        /// <summary>
        /// The using lives inside an iterator, so the repository opens on the first MoveNext and
        /// closes when enumeration completes or the enumerator is disposed.
        /// </summary>
        public override IEnumerable<(string Name, GitCommitInfo Commit)> GetBranches(string localPath)
        {
            using var repo = TRepo.Open(localPath);
            foreach (var (branch, commit) in repo.GetBranches())
            {
                yield return (branch, commit);
            }
        }

        public override IEnumerable<GitCommitInfo> GetCommits(string localPath, GitBrowseTarget latest, GitBrowseTarget? until = null, int? skip = null, int? take = null)
        {
            using var repo = TRepo.Open(localPath);
            foreach (var commit in repo.GetCommits(latest, until, skip, take))
            {
                yield return commit;
            }
        }

        public override IEnumerable<GitTreeItem> GetTree(string localPath, GitBrowseTarget target, string? path = null)
        {
            using var repo = TRepo.Open(localPath);
            foreach (var result in repo.GetTree(target, path))
            {
                yield return result;
            }
        }

        public override IEnumerable<TreeEntryChange> GetTreeChanges(string localPath, GitBrowseTarget oldTarget, GitBrowseTarget newTarget)
        {
            using var repo = TRepo.Open(localPath);
            foreach (var result in repo.GetTreeChanges(oldTarget, newTarget))
            {
                yield return result;
            }
        }

        /// <summary>
        /// Keeps only the most recent message; each call overwrites the one before it.
        /// </summary>
        private void HandleProgress(string message)
        {
            this.latestMessage = message;
        }



        /// <summary>
        /// Non-iterator methods open and close the repository within the call and return fully
        /// built results.
        /// </summary>
        public override GitCommitInfo? GetCommit(string localPath, string hash)
        {
            using var repo = TRepo.Open(localPath);
            return repo.GetCommit(hash);
        }

        public override string ReadBlobAsString(string localPath, string blobId)
        {
            using var repo = TRepo.Open(localPath);
            return repo.ReadBlobAsString(blobId);
        }

        /// <summary>
        /// The repository stays open until the returned stream is disposed, so the stream is never
        /// read after its repository is closed.
        /// </summary>
        public override Stream OpenBlob(string localPath, string blobId)
        {
            var repo = TRepo.Open(localPath);
            try
            {
                return new DisposingStream(repo.OpenBlob(blobId), repo);
            }
            catch
            {
                // When OpenBlob throws, the repository is closed here before the exception is
                // rethrown, because no stream exists to take ownership of it.
                repo.Dispose();
                throw;
            }
        }

        public override GitTreeItem? GetTreeItem(string localPath, string objectId, string branch)
        {
            using var repo = TRepo.Open(localPath);
            return repo.GetTreeItem(objectId, branch);
        }

        public override void TraverseTree(string localPath, GitBrowseTarget target, TraverseGitTreeFile callback)
        {
            using var repo = TRepo.Open(localPath);
            repo.TraverseTree(target, callback);
        }

        /// <summary>
        /// Null until the first progress message arrives.
        /// </summary>
        public override string LatestMessage => latestMessage;
    }

    /// <summary>
    /// Works on a bare clone. Branches come from the refs/remotes/origin references first, then
    /// from local heads. Tags are looked up by commit through a lookup table that is built only
    /// once per opened repository.
    /// </summary>
    private sealed class LibGitSharpBackend : IGitRepoBackend<LibGitSharpBackend>
    {
        private readonly Repository repository;
        private readonly Lazy<ILookup<GitObjectId, Tag>> tagsByCommit;
        private bool disposed;

        private LibGitSharpBackend(Repository repository)
        {
            this.repository = repository;
            // Keyed by the raw id of each tag's Target and built on first use, so queries that
            // never ask for tags never enumerate them.
            this.tagsByCommit = new(() => this.repository.Tags.ToLookup(t => new GitObjectId(t.Target.Id.RawId)));
        }

        /// <summary>
        /// Runs the whole clone synchronously on the calling thread and returns an already
        /// completed task. An empty or null username selects DefaultCredentials, and any other
        /// value sends the username and password.
        /// </summary>
        public static Task CloneAsync(string url, string localPath, string? username, string? password, bool ignoreCertificateCheck, Action<string> progressMessage, CancellationToken cancellationToken)
        {
            Credentials credentials = String.IsNullOrEmpty(username)
                ? new DefaultCredentials()
                : new UsernamePasswordCredentials { Username = username, Password = password };

            // IsBare leaves out a working directory. Returning true from OnProgress lets the
            // transfer continue. A certificate is accepted when it is valid or when the ignore
            // flag is set.
            var options = new CloneOptions
            {
                IsBare = true,
                FetchOptions =
                {
                    CredentialsProvider = (_, _, _) => credentials,
                    TagFetchMode = TagFetchMode.Auto,
                    OnProgress = (a) =>
                    {
                        progressMessage(a);
                        return true;
                    },
                    CertificateCheck = (_, valid, _) =>  ignoreCertificateCheck || valid,
                }
            };

            // Clears any leftover content first, so a folder that failed IsRepository does not
            // block the clone into the same path.
            DirectoryEx.Delete(localPath);

            Repository.Clone(url, localPath, options);
            return Task.FromResult<GitLocalRepo.LibGitSharpBackend>(new LibGitSharpBackend(new Repository(localPath)));
        }
        public static bool IsRepository(string localPath) => Repository.IsValid(localPath);
        public static LibGitSharpBackend Open(string localPath)
        {
            var repo = new Repository(localPath);
            return new LibGitSharpBackend(repo);
        }
        /// <summary>
        /// The flag makes repeated Dispose calls harmless, so the repository is disposed only once.
        /// </summary>
        public void Dispose()
        {
            if (!this.disposed)
            {
                this.repository.Dispose();
                this.disposed = true;
            }
        }
        /// <summary>
        /// Fetches the "origin" remote synchronously with an empty refspec list, which uses the
        /// remote's configured refspecs. Prune removes tracking refs for branches that were deleted
        /// on the remote.
        /// </summary>
        public Task FetchAsync(string? username, string? password, bool ignoreCertificateCheck, Action<string> progressMessage, CancellationToken cancellationToken)
        {
            Credentials credentials = String.IsNullOrEmpty(username)
                ? new DefaultCredentials()
                : new UsernamePasswordCredentials { Username = username, Password = password };

            Commands.Fetch(
                this.repository,
                "origin",
                [],
                new FetchOptions
                {
                    CredentialsProvider = (_, _, _) => credentials,
                    CertificateCheck = (_, valid, _) => ignoreCertificateCheck || valid,
                    TagFetchMode = TagFetchMode.Auto,
                    OnProgress = (string a) =>
                    {
                        progressMessage(a);
                        return true;
                    },
                    Prune = true
                },
                null
            );

            return Task.CompletedTask;
        }
        /// <summary>
        /// Remote-tracking refs are ordered before every other ref, so when both
        /// refs/remotes/origin/x and refs/heads/x exist, the HashSet keeps the remote one. For
        /// example, refs/remotes/origin/main loses its 20-character prefix to become "main". Refs
        /// under neither prefix are skipped, as is origin/HEAD. Commits are returned without tags.
        /// </summary>
        public IEnumerable<(string Name, GitCommitInfo Commit)> GetBranches()
        {
            var branches = this.repository.Branches
                .Where(b => b.CanonicalName.StartsWith("refs/remotes/origin", StringComparison.OrdinalIgnoreCase))
                .Concat(this.repository.Branches.Where(b => !b.CanonicalName.StartsWith("refs/remotes/origin", StringComparison.OrdinalIgnoreCase)));

            var returnedNames = new HashSet<string>();
            foreach (var branch in branches)
            {
                var canonicalName = branch.CanonicalName;
                if (canonicalName.Equals("refs/remotes/origin/HEAD", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The index is the length of the prefix to strip: 20 for "refs/remotes/origin/"
                // and 11 for "refs/heads/". It is -1 for any other ref, including
                // "refs/remotes/origin" names that lack the slash.
                var index = canonicalName.StartsWith("refs/remotes/origin/", StringComparison.OrdinalIgnoreCase)
                    ? "refs/remotes/origin/".Length
                    : canonicalName.StartsWith("refs/heads/", StringComparison.OrdinalIgnoreCase)
                    ? "refs/heads/".Length
                    : -1;

                if (index < 0)
                {
                    continue;
                }

                canonicalName = canonicalName[index..];
                if (returnedNames.Add(canonicalName))
                {
                    yield return (canonicalName, new GitCommitInfo(branch.Tip, []));
                }
            }
        }

        /// <summary>
        /// A hash that names no commit, or that makes the lookup throw, returns null. A commit with
        /// no tags gets an empty tag array, because an ILookup indexer yields an empty sequence for
        /// a missing key.
        /// </summary>
        public GitCommitInfo? GetCommit(string hash)
        {
            try
            {
                var commit = this.repository.Lookup<Commit>(hash);
                return commit == null ? null : new GitCommitInfo(commit, this.tagsByCommit.Value?[new GitObjectId(commit.Id.RawId)].Select(t => new GitTagInfo(t)).ToArray() ?? []);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Follows only first parents, in topological and time order, and excludes everything
        /// reachable from until, so the until commit itself is not returned. A latest target that
        /// cannot be resolved yields nothing.
        /// </summary>
        public IEnumerable<GitCommitInfo> GetCommits(GitBrowseTarget latest, GitBrowseTarget? until = null, int? skip = null, int? take = null)
        {
            var latestCommit = Convert(latest);
            if (latestCommit == null)
            {
                yield break;
            }

            var history = repository.Commits.QueryBy(new CommitFilter
            {
                IncludeReachableFrom = latestCommit,
                ExcludeReachableFrom = until == null ? null : Convert(until.Value),
                SortBy = CommitSortStrategies.Topological | CommitSortStrategies.Time,
                FirstParentOnly = true
            });

            // Paging applies only when skip or take is given, and take then defaults to 50. For
            // example, skip = 10 alone yields the 11th through 60th commits. With neither given,
            // the whole history is returned.
            var commits = (skip != null || take != null) ? history.Skip(skip ?? 0).Take(take ?? 50) : history.AsEnumerable();
            foreach (var commit in commits)
            {
                yield return new GitCommitInfo(commit, this.tagsByCommit.Value?[new GitObjectId(commit.Id.RawId)].Select(t => new GitTagInfo(t)).ToArray() ?? []);
            }
        }
        /// <summary>
        /// Lists the entries of the folder at path in the target commit, and pairs each entry with
        /// the newest commit that changed it. To find that commit it walks the history, comparing
        /// each older tree against the candidates and settling each one at the commit where it last
        /// differed or was absent. Submodule entries are left out. The result is materialized as a
        /// list, so the walk finishes inside this call.
        /// </summary>
        public IEnumerable<GitTreeItem> GetTree(GitBrowseTarget target, string? path = null)
        {
            var latestCommit = Convert(target);
            if (latestCommit == null)
            {
                return [];
            }

            // Every candidate starts out attributed to latestCommit. The names in falsePositives
            // are either settled candidates or names that are not candidates at all.
            var candidateFiles = new Dictionary<string, TreeEntryLookup>();
            var falsePositives = new HashSet<string>();

            // A path that names a file, or no entry, leaves the target null, because the as Tree
            // cast fails.
            var targetTree = String.IsNullOrEmpty(path) ? latestCommit.Tree : latestCommit[path]?.Target as Tree;
            if (targetTree == null)
            {
                return [];
            }

            if (targetTree != null)
            {
                foreach (var entry in targetTree)
                {
                    if (entry.TargetType != TreeEntryTargetType.GitLink)
                    {
                        candidateFiles.Add(entry.Name, new TreeEntryLookup(entry.Name, latestCommit, (entry.Mode == Mode.Directory), entry.Target.Id));
                    }
                }
            }

            var history = repository.Commits.QueryBy(new CommitFilter
            {
                IncludeReachableFrom = latestCommit,
                SortBy = CommitSortStrategies.Topological | CommitSortStrategies.Time
            });

            var foundCommit = latestCommit;
            // Skip(1) drops latestCommit itself, which comes first in this order, so each step
            // compares an older commit against the one just before it.
            foreach (var commit in history.Skip(1))
            {
                // Stops as soon as every candidate is settled. An empty folder has no candidates,
                // so the walk stops immediately.
                if (candidateFiles.Keys.All(falsePositives.Contains))
                {
                    break;
                }

                // A commit in which the folder does not exist is older than every item still
                // unsettled, so those items appeared in foundCommit and the walk stops there.
                var historyTree = String.IsNullOrEmpty(path) ? commit.Tree : commit[path]?.Target as Tree;
                if (historyTree == null)
                {
                    break;
                }

                foreach (var entry in historyTree)
                {
                    if (entry.TargetType == TreeEntryTargetType.GitLink)
                    {
                        continue;
                    }

                    if (falsePositives.Contains(entry.Name))
                    {
                        continue;
                    }

                    if (!candidateFiles.TryGetValue(entry.Name, out var v))
                    {
                        // A name that is not a candidate is marked settled so it is not looked up
                        // again.
                        falsePositives.Add(entry.Name);
                    }
                    else
                    {
                        // A different object id means the change happened in the newer commit. For
                        // example, a.txt with id X at the tip C3 and id Y at C2 is attributed to
                        // C3.
                        if (v.Target != entry.Target.Id)
                        {
                            v.Commit = foundCommit;
                            falsePositives.Add(entry.Name);
                        }
                    }
                }

                // A candidate missing from this older tree was added in the newer commit.
                foreach (var v in candidateFiles.Values)
                {
                    if (!falsePositives.Contains(v.Name) && historyTree[v.Name] == null)
                    {
                        v.Commit = foundCommit;
                        falsePositives.Add(v.Name);
                    }
                }
                // Advances the reference point, so the next older commit is compared against this
                // one.
                foundCommit = commit;
            }

            // Candidates never settled kept the same id through every commit visited, so they are
            // attributed to the oldest one reached, which is foundCommit after the loop.
            foreach (var x in candidateFiles.Values)
            {
                if (!falsePositives.Contains(x.Name))
                {
                    x.Commit = foundCommit;
                }
            }

            return candidateFiles.Values.Select(
                    v => new GitTreeItem(v.Target.ToString(), v.Name, v.Directory, v.Commit != null ? new GitCommitInfo(v.Commit, []) : null)
                ).ToList();
        }

        /// <summary>
        /// Uses a LibGit2Sharp patch between the two commit trees. Added entries have no old item
        /// and deleted entries have no new item. Line counts come from the patch.
        /// </summary>
        public IEnumerable<TreeEntryChange> GetTreeChanges(GitBrowseTarget oldTarget, GitBrowseTarget newTarget)
        {
            var ooCommit = Convert(oldTarget);
            var newCommit = Convert(newTarget);

            var patch = this.repository.Diff.Compare<Patch>(ooCommit.Tree, newCommit.Tree);
            foreach (var change in patch)
            {
                GitTreeItem? old = null;
                GitTreeItem? @new = null;
                if (change.Status != ChangeKind.Added)
                {
                    old = new GitTreeItem(change.OldOid.ToString(), change.Path, change.Mode == Mode.Directory, null);
                }

                if (change.Status != ChangeKind.Deleted)
                {
                    @new = new GitTreeItem(change.Oid.ToString(), change.Path, change.Mode == Mode.Directory, null);
                }

                // The constructor takes the new item before the old item.
                yield return new TreeEntryChange(change.Path, @new, old, change.AddedLines.Count, change.DeletedLines.Count);
            }
        }
        public GitTreeItem? GetTreeItem(string objectId, string branch)
        {
            // The branch's tip, found as Convert finds it, is used both to search the tree and to
            // label the result.
            var headCommit = this.Convert(new GitBrowseTarget(GitBrowseTargetType.Branch, branch));
            var headTree = headCommit?.Tree;
            if (headTree == null)
            {
                return null;
            }

            // Searches depth-first for the first non-tree entry with this object id. The result is
            // always flagged as a file, and its path is the entry's full path within the branch
            // tree.
            var treeEntry = FindPathByObject(headTree, string.Empty, objectId);
            if (treeEntry != null)
            {
                return new GitTreeItem(treeEntry.Target.Id.ToString(), treeEntry.Path, false, headCommit != null ? new GitCommitInfo(headCommit, []) : null);
            }

            return null;

            // Subtree entries are only descended into and never compared themselves, so only
            // blob-like entries can match.
            static TreeEntry? FindPathByObject(Tree tree, string path, string objectId)
            {
                foreach (var item in tree)
                {
                    if (item.TargetType == TreeEntryTargetType.Tree)
                    {
                        var rv = FindPathByObject((Tree)item.Target, PathEx.Combine(path, item.Name), objectId);
                        if (rv == null)
                        {
                            continue;
                        }

                        return rv;
                    }

                    if (item.Target.Id.ToString() == objectId)
                    {
                        return item;
                    }
                }

                return null;
            }
        }
        /// <summary>
        /// Returns the blob's own content stream. LocalRepo.OpenBlob keeps the repository open for
        /// as long as that stream is in use.
        /// </summary>
        public Stream OpenBlob(string blobId)
        {
            var blob = (Blob)this.repository.Lookup(blobId, ObjectType.Blob);
            return blob.GetContentStream();
        }
        /// <summary>
        /// A blob that cannot be found gives an empty string.
        /// </summary>
        public string ReadBlobAsString(string blobId)
        {
            var blob = (Blob)repository.Lookup(blobId, ObjectType.Blob);
            return blob?.GetContentText() ?? String.Empty;
        }

        /// <summary>
        /// Visits files depth-first. When the callback returns false, the entire walk stops and not
        /// just the current folder. The content is passed as a method group, so it is read only if
        /// the callback asks for it. A target that cannot be resolved produces no callbacks.
        /// </summary>
        public void TraverseTree(GitBrowseTarget target, TraverseGitTreeFile callback)
        {
            var commit = this.Convert(target);
            if (commit != null)
            {
                WalkTree(commit.Tree, callback);
            }


            static bool WalkTree(Tree tree, TraverseGitTreeFile callback)
            {
                foreach (var node in tree)
                {
                    if (node.Target is Tree t)
                    {
                        if (WalkTree(t, callback))
                        {
                            continue;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else if (node.Target is Blob b)
                    {
                        if (!callback(node.Path, b.Id.ToString(), b.GetContentStream))
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// A branch name tries the remote-tracking ref first and then the local head, and an
        /// unknown branch gives null. A tag is resolved through the SHA of its target. Any other
        /// target type throws.
        /// </summary>
        private Commit? Convert(GitBrowseTarget target)
        {
            return target.Type switch
            {
                GitBrowseTargetType.Commit => this.repository.Lookup<Commit>(target.Value),
                GitBrowseTargetType.Tag => this.repository.Lookup<Commit>(this.repository.Tags[target.Value]?.Target.Sha),
                GitBrowseTargetType.Branch => (this.repository.Branches["refs/remotes/origin/" + target.Value] ?? this.repository.Branches["refs/heads/" + target.Value])?.Commits.FirstOrDefault(),
                _ => throw new ArgumentOutOfRangeException(nameof(target)),
            };
        }

        /// <summary>
        /// Commit is mutable because GetTree moves each candidate's attribution as it walks back
        /// through history.
        /// </summary>
        private sealed class TreeEntryLookup
        {
            public TreeEntryLookup(string name, Commit commit, bool directory, ObjectId target)
            {
                this.Name = name;
                this.Commit = commit;
                this.Directory = directory;
                this.Target = target;
            }

            public string Name { get; }
            public Commit Commit { get; set; }
            public bool Directory { get; }
            public ObjectId Target { get; }
        }
    }

    /// <summary>
    /// Reads the repository through LilGit, where Heads and Tags map names to object ids. Commit
    /// conversion attaches tag names through a reverse lookup built once per opened repository.
    /// </summary>
    private sealed class LilGitBackend : IGitRepoBackend<LilGitBackend>
    {
        private readonly LilGit.GitRepository repository;
        private readonly Lazy<FrozenDictionary<GitSha1ObjectId, string[]>> reverseTagLookup;
        private bool disposed;

        private LilGitBackend(LilGit.GitRepository repository)
        {
            this.repository = repository;
            // Groups tag names by target id, so one commit can carry several tags. For example, v1
            // and release-1 both pointing at X give X → [v1, release-1].
            this.reverseTagLookup = new Lazy<FrozenDictionary<GitSha1ObjectId, string[]>>(
                () => this.repository.Tags.GroupBy(t => t.Value, t => t.Key).ToFrozenDictionary(t => t.Key, t => t.ToArray())
            );
        }

        /// <summary>
        /// Uses an HttpClient factory that honours the certificate flag. Object progress is
        /// reported as "Processing object current/total", and plain text messages are passed
        /// through unchanged.
        /// </summary>
        public static async Task CloneAsync(string url, string localPath, string? username, string? password, bool ignoreCertificateCheck, Action<string> progressMessage, CancellationToken cancellationToken)
        {
            var options = new GitCloneOptions(
                new GitRemoteConnectionInfo(url, username, password, () => SDK.CreateHttpClient(new HttpClientCreationOptions { IgnoreServerCertificateErrors = ignoreCertificateCheck })),
                localPath,
                (current, total, _) => progressMessage($"Processing object {current}/{total}"),
                progressMessage);

            await LilGit.GitRepository.CloneAsync(options, cancellationToken);
        }
        /// <summary>
        /// A folder counts as a repository here only when LilGit recognises it and HasRemoteRefs is
        /// false.
        /// </summary>
        public static bool IsRepository(string localPath) => LilGit.GitRepository.IsRepository(localPath) && !LilGit.GitRepository.HasRemoteRefs(localPath);
        public static LilGitBackend Open(string localPath)
        {
            var repo = new LilGit.GitRepository(localPath);
            return new LilGitBackend(repo);
        }
        public void Dispose()
        {
            if (!this.disposed)
            {
                this.repository.Dispose();
                this.disposed = true;
            }
        }
        /// <summary>
        /// Reads the remote URL stored as "origin" in the repository and throws when there is none.
        /// The URL passed to FetchOrCloneAsync is never used here.
        /// </summary>
        public Task FetchAsync(string? username, string? password, bool ignoreCertificateCheck, Action<string> progressMessage, CancellationToken cancellationToken)
        {
            var url = this.repository.GetRemoteUrl("origin") ?? throw new InvalidOperationException("Repository does not have an origin URL.");
             
            return this.repository.FetchAsync(new GitFetchOptions(
                new GitRemoteConnectionInfo(
                    url,
                    username,
                    password,
                    () => SDK.CreateHttpClient(new HttpClientCreationOptions { IgnoreServerCertificateErrors = ignoreCertificateCheck })
                ),
                (current, total, _) => progressMessage($"Processing object {current}/{total}"),
                progressMessage
            ),
            cancellationToken);
        }
        /// <summary>
        /// Heads whose target is not a commit in the object store are skipped. Each remaining
        /// branch's commit carries the tag names that point at it.
        /// </summary>
        public IEnumerable<(string Name, GitCommitInfo Commit)> GetBranches()
        {
            foreach (var (branch, target) in this.repository.Heads)
            {
                if (!this.repository.TryGetObject(in target, out GitCommit? targetCommit))
                {
                    continue;
                }

                var tags = this.reverseTagLookup.Value.TryGetValue(target, out var tagsForThisCommit) ? tagsForThisCommit : [];

                // AsImmutableArray wraps the new array without copying it.
                yield return (
                    branch,
                    new GitCommitInfo(
                        target.ToString(),
                        targetCommit.Author.Timestamp,
                        targetCommit.Author.Name,
                        targetCommit.Author.EmailAddress,
                        targetCommit.Message,
                        ImmutableCollectionsMarshal.AsImmutableArray(tags.Select(t => new GitTagInfo(t, t, false, null)).ToArray())
                    )
                );
            }
        }

        /// <summary>
        /// A hash that does not parse, or that names no commit in the store, returns null.
        /// </summary>
        public GitCommitInfo? GetCommit(string hash)
        {
            if (!GitSha1ObjectId.TryParse(hash, out var commitId))
            {
                return null;
            }

            if (!this.repository.TryGetObject(commitId, out GitCommit commit))
            {
                return null;
            }

            return this.Convert(commit);
        }

        /// <summary>
        /// The attribute tells the compiler that a non-null commit always yields a non-null result.
        /// </summary>
        [return: NotNullIfNotNull(nameof(commit))]
        private GitCommitInfo? Convert(GitCommit? commit)
        {
            if (commit is null)
            {
                return null;
            }

            var tags = this.reverseTagLookup.Value.TryGetValue(commit.Id, out var tagsForThisCommit) ? tagsForThisCommit : [];
            return new GitCommitInfo(
                commit.Id.ToString(),
                commit.Author.Timestamp,
                commit.Author.Name,
                commit.Author.EmailAddress,
                commit.Message,
                ImmutableCollectionsMarshal.AsImmutableArray(tags.Select(t => new GitTagInfo(t, t, false, null)).ToArray())
            );

        }
        
        /// <summary>
        /// Unlike the LibGit2Sharp backend, the until commit itself is returned before stopping,
        /// take has no default, and no reachability check is done, so an until that never appears
        /// lets the whole history run. For example, skip = 1 and take = 2 skips the head, yields
        /// the next two commits and stops.
        /// </summary>
        public IEnumerable<GitCommitInfo> GetCommits(GitBrowseTarget latest, GitBrowseTarget? until = null, int? skip = null, int? take = null)
        {
            var latestGitObjectId = latest.Type switch
            {
                GitBrowseTargetType.Commit => GitSha1ObjectId.Parse(latest.Value),
                GitBrowseTargetType.Tag => this.repository.Tags[latest.Value],
                GitBrowseTargetType.Branch => this.repository.Heads[latest.Value],
                _ => throw new ArgumentOutOfRangeException(nameof(latest))
            };

            // Without an until, the default id is never compared, because both checks test until
            // != null first.
            var untilGitObjectId = until.HasValue ? until.Value.Type switch
            {
                GitBrowseTargetType.Commit => GitSha1ObjectId.Parse(until.Value.Value),
                GitBrowseTargetType.Tag => this.repository.Tags[until.Value.Value],
                GitBrowseTargetType.Branch => this.repository.Heads[until.Value.Value],
                _ => throw new ArgumentOutOfRangeException(nameof(until))
            } : default(GitSha1ObjectId);

            if (!this.repository.TryGetObject(latestGitObjectId, out GitCommit? commit))
            {
                yield break;
            }

            var remainingToSkip = skip ?? 0;
            var count = 0;

            // The head is handled before the history walk and uses up one skip when skip is above
            // zero.
            if (remainingToSkip == 0)
            {
                yield return this.Convert(commit);
                count++;
            }
            else
            {
                remainingToSkip--;
            }

            // When until names the head itself, only the head is returned, or nothing if it was
            // skipped; a take already reached by the head also ends the walk here.
            if ((until != null && untilGitObjectId == latestGitObjectId) || (take != null && count >= take))
            {
                yield break;
            }

            foreach (var historyCommit in this.repository.GetCommitHistory(commit))
            {
                if (remainingToSkip != 0)
                {
                    remainingToSkip--;
                    continue;
                }

                yield return this.Convert(historyCommit);

                count++;
                if ((until != null && untilGitObjectId == historyCommit.Id) || (take != null && count >= take))
                {
                    yield break;
                }
            }
        }
        
        /// <summary>
        /// A lazy iterator. For each entry, GetLatestCommitFor walks the history separately, so the
        /// cost grows with the number of entries times the depth of unchanged history.
        /// </summary>
        public IEnumerable<GitTreeItem> GetTree(GitBrowseTarget target, string? path = null)
        {
            var headCommitId = target.Type switch
            {
                GitBrowseTargetType.Commit => GitSha1ObjectId.Parse(target.Value),
                GitBrowseTargetType.Branch => this.repository.Heads[target.Value],
                GitBrowseTargetType.Tag => this.repository.Tags[target.Value],
                _ => throw new ArgumentOutOfRangeException(nameof(target))
            };

            if (!this.repository.TryGetObject(headCommitId, out GitCommit? headCommit))
            {
                yield break;
            }

            var tree = this.GetTreeByPath(headCommit, path);
            if (tree == null)
            {
                yield break;
            }

            foreach (var item in tree.Entries)
            {
                // Builds the entry's full path from the repository root, so the history lookups
                // compare the same entry in each older commit.
                var itemPath = string.IsNullOrEmpty(path) ? item.Name : path + "/" + item.Name;
                var commit = this.GetLatestCommitFor(headCommit, itemPath, item.Target);
                yield return new GitTreeItem(
                    item.Target.ToString(),
                    item.Name,
                    item.FileMode.HasFlag(GitFileMode.Directory),
                    this.Convert(commit)
                );
            }
        }

        /// <summary>
        /// The branch must be a key in Heads. The returned item's path includes the entry's own
        /// name, it is always flagged as a file, and it is attributed to the branch head.
        /// </summary>
        public GitTreeItem? GetTreeItem(string objectId, string branch)
        {
            if (!this.repository.Heads.TryGetValue(branch, out var headCommitId) || !this.repository.TryGetObject(headCommitId, out GitCommit? headCommit))
            {
                return null;
            }

            if (!this.repository.TryGetObject(headCommit.TreeId, out GitTree? headTree))
            {
                return null;
            }

            var found = this.FindPathByObject(headTree, string.Empty, GitSha1ObjectId.Parse(objectId));
            if (found == null)
            {
                return null;
            }

            var (entry, entryPath) = found.Value;
            return new GitTreeItem(entry.Target.ToString(), entryPath, false, this.Convert(headCommit));
        }

        /// <summary>
        /// Returns an empty sequence when either commit or either root tree is missing. Results
        /// whose Status is the default value are dropped.
        /// </summary>
        public IEnumerable<TreeEntryChange> GetTreeChanges(GitBrowseTarget oldTarget, GitBrowseTarget newTarget)
        {
            var oldCommitId = oldTarget.Type switch
            {
                GitBrowseTargetType.Commit => GitSha1ObjectId.Parse(oldTarget.Value),
                GitBrowseTargetType.Branch => this.repository.Heads[oldTarget.Value],
                GitBrowseTargetType.Tag => this.repository.Tags[oldTarget.Value],
                _ => throw new ArgumentOutOfRangeException(nameof(oldTarget))
            };
            if (!this.repository.TryGetObject(oldCommitId, out GitCommit? oldCommit))
            {
                return [];
            }

            var newCommitId = newTarget.Type switch
            {
                GitBrowseTargetType.Commit => GitSha1ObjectId.Parse(newTarget.Value),
                GitBrowseTargetType.Branch => this.repository.Heads[newTarget.Value],
                GitBrowseTargetType.Tag => this.repository.Tags[newTarget.Value],
                _ => throw new ArgumentOutOfRangeException(nameof(newTarget))
            };
            if (!this.repository.TryGetObject(newCommitId, out GitCommit? newCommit))
            {
                return [];
            }

            if (!this.repository.TryGetObject(oldCommit.TreeId, out GitTree? oldTree) || !this.repository.TryGetObject(newCommit.TreeId, out GitTree? currentTree))
            {
                return [];
            }

            return this.GetTreeChanges(string.Empty, oldTree, currentTree).Where(e => e.Status != default);
        }
        
        /// <summary>
        /// Matches entries by name at each level and recurses into directories. When one side is
        /// null, the whole other tree is reported as added or deleted. Paths are built as path +
        /// "/" + name and then trimmed, so "" + "/" + "a.txt" becomes "a.txt". Identical object ids
        /// are skipped, so an unchanged subtree is never opened.
        /// </summary>
        private IEnumerable<TreeEntryChange> GetTreeChanges(string path, GitTree? oldTree, GitTree? currentTree)
        {
            if (oldTree == null || currentTree == null)
            {
                if (oldTree == null && currentTree == null)
                {
                    yield break;
                }

                foreach (var change in this.GetWholeTreeChanges(path, oldTree ?? currentTree!, oldTree != null))
                {
                    yield return change;
                }

                yield break;
            }

            foreach (var oldItem in oldTree.Entries)
            {
                var newItem = currentTree.Entries.FirstOrDefault(e => e.Name == oldItem.Name);
                if (newItem is null)
                {
                    // A deleted directory is recursed with a null current tree, so every file
                    // under it is reported as deleted.
                    if (oldItem.FileMode == GitFileMode.Directory)
                    {
                        if (this.repository.TryGetObject(oldItem.Target, out GitTree? tree))
                        {
                            foreach (var change in this.GetTreeChanges((path + "/" + oldItem.Name).TrimStart('/'), tree, null))
                            {
                                yield return change;
                            }
                        }
                    }
                    else
                    {
                        // A deleted file has no new item and zero line counts.
                        yield return new TreeEntryChange((path + "/" + oldItem.Name).TrimStart('/'), null, oldItem, 0, 0);
                    }

                    continue;
                }

                if (oldItem.Target == newItem.Target)
                {
                    continue;
                }

                // Only regular-to-regular and directory-to-directory pairs are reported here.
                // Other mode combinations produce no change entry from this loop.
                if (oldItem.FileMode == GitFileMode.Regular && newItem.FileMode == GitFileMode.Regular)
                {
                    // The return value is ignored. The counts stay 0 when the diff is skipped for
                    // binary, oversized or missing blobs.
                    this.TryGetTextDiffs(oldItem.Target, newItem.Target, out var additions, out var deletions);
                    yield return new TreeEntryChange((path + "/" + oldItem.Name).TrimStart('/'), newItem, oldItem, additions, deletions);
                    continue;
                }

                if (oldItem.FileMode == GitFileMode.Directory && newItem.FileMode == GitFileMode.Directory)
                {
                    if (!this.repository.TryGetObject(oldItem.Target, out GitTree? oldTreeChild) || !this.repository.TryGetObject(newItem.Target, out GitTree? newTreeChild))
                    {
                        continue;
                    }

                    foreach (var change in this.GetTreeChanges((path + "/" + oldItem.Name).TrimStart('/'), oldTreeChild, newTreeChild))
                    {
                        yield return change;
                    }

                    continue;
                }
            }

            // Added files
            foreach (var newItem in currentTree.Entries)
            {
                // A name present in the old tree was already handled by the first loop, so only
                // new names reach the code below.
                var oldItem = oldTree.Entries.FirstOrDefault(e => e.Name == newItem.Name);
                if (oldItem != null)
                {
                    continue;
                }

                if (newItem.FileMode == GitFileMode.Directory)
                {
                    if (!this.repository.TryGetObject(newItem.Target, out GitTree? tree))
                    {
                        continue;
                    }

                    foreach (var change in this.GetTreeChanges((path + "/" + newItem.Name).TrimStart('/'), null, tree))
                    {
                        yield return change;
                    }
                }
                else
                {
                    yield return new TreeEntryChange((path + "/" + newItem.Name).TrimStart('/'), newItem, null, 0, 0);
                }
            }
        }

        /// <summary>
        /// With oldTree true, each file is reported as deleted (old side only). Otherwise each file
        /// is reported as added. A directory whose tree cannot be loaded is reported as a single
        /// entry.
        /// </summary>
        private IEnumerable<TreeEntryChange> GetWholeTreeChanges(string path, GitTree tree, bool oldTree)
        {
            foreach (var entry in tree.Entries)
            {
                if (entry.FileMode.HasFlag(GitFileMode.Directory) && this.repository.TryGetObject(entry.Target, out GitTree? subtree))
                {
                    foreach (var change in this.GetWholeTreeChanges((path + "/" + entry.Name).TrimStart('/'), subtree, oldTree))
                    {
                        yield return change;
                    }
                }
                else
                {
                    yield return new TreeEntryChange((path + "/" + entry.Name).TrimStart('/'), oldTree ? null : entry, oldTree ? entry : null, 0, 0);
                }
            }
        }

        /// <summary>
        /// Returns false with zero counts when either blob is missing, larger than 1 MiB (1048576
        /// bytes) or contains a zero byte, which is taken as binary. Otherwise both blobs are
        /// decoded as UTF-8 and their lines counted. For example, "a\nb" becoming "a\nc" gives 1
        /// addition and 1 deletion.
        /// </summary>
        private bool TryGetTextDiffs(in GitSha1ObjectId oldObjectId, in GitSha1ObjectId newObjectId, out int additions, out int deletions)
        {
            additions = 0;
            deletions = 0;

            if (!this.repository.TryGetObject(oldObjectId, out GitBlob? oldBlob) || !this.repository.TryGetObject(newObjectId, out GitBlob? newBlob))
            {
                return false;
            }

            if (oldBlob.Content.Length > 1024 * 1024 || oldBlob.Content.Span.Contains((byte)0))
            {
                return false;
            }

            if (newBlob.Content.Length > 1024 * 1024 || newBlob.Content.Span.Contains((byte)0))
            {
                return false;
            }

            var differ = new InlineDiffBuilder(new Differ());
            var diff = differ.BuildDiffModel(Encoding.UTF8.GetString(oldBlob.Content.Span), Encoding.UTF8.GetString(newBlob.Content.Span));

            foreach (var change in diff.Lines)
            {
                switch(change.Type)
                {
                    case DiffChangeType.Inserted:
                        additions++;
                        break;

                    case DiffChangeType.Deleted:
                        deletions++;
                        break;

                    // A modified line counts once as an addition and once as a deletion.
                    case DiffChangeType.Modified:
                        additions++;
                        deletions++;
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Wraps the blob's in-memory content in a read-only stream, with no separate file handle.
        /// </summary>
        public Stream OpenBlob(string blobId)
        {
            var blob = this.repository.GetObject<GitBlob>(GitSha1ObjectId.Parse(blobId));
            return new ReadOnlyMemoryStream(blob.Content);
        }
        public string ReadBlobAsString(string blobId)
        {
            var blob = this.repository.GetObject<GitBlob>(GitSha1ObjectId.Parse(blobId));
            return Encoding.UTF8.GetString(blob.Content.Span);
        }

        /// <summary>
        /// Only entries with the Regular file mode are passed to the callback; entries with other
        /// modes are skipped. A commit that cannot be found produces no callbacks.
        /// </summary>
        public void TraverseTree(GitBrowseTarget target, TraverseGitTreeFile callback)
        {
            var commitId = target.Type switch
            {
                GitBrowseTargetType.Commit => GitSha1ObjectId.Parse(target.Value),
                GitBrowseTargetType.Branch => this.repository.Heads[target.Value],
                GitBrowseTargetType.Tag => this.repository.Tags[target.Value],
                _ => throw new ArgumentOutOfRangeException(nameof(target))
            };
            if (!this.repository.TryGetObject(commitId, out GitCommit? commit))
            {
                return;
            }

            this.WalkTree(string.Empty, commit.TreeId, callback);
        }

        /// <summary>
        /// A subtree that cannot be loaded is treated as empty, and the walk continues (returns
        /// true). A false from the callback at any depth propagates up and ends the whole walk.
        /// </summary>
        private bool WalkTree(string path, in GitSha1ObjectId treeId, TraverseGitTreeFile callback)
        {
            if (!this.repository.TryGetObject(treeId, out GitTree? tree))
            {
                return true;
            }

            foreach (var node in tree.Entries)
            {
                var itemPath = string.IsNullOrEmpty(path) ? node.Name : path + "/" + node.Name;
                if (node.FileMode == GitFileMode.Directory)
                {
                    if (!this.WalkTree(itemPath, node.Target, callback))
                    {
                        return false;
                    }
                }
                else if (node.FileMode == GitFileMode.Regular)
                {
                    // The blob is loaded only when the callback invokes the factory.
                    if (!callback(itemPath, node.Target.ToString(), () => new ReadOnlyMemoryStream(this.repository.GetObject<GitBlob>(node.Target).Content)))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// An empty path returns the root tree. Any other path must name a directory whose tree can
        /// be loaded, otherwise the result is null.
        /// </summary>
        private GitTree? GetTreeByPath(GitCommit headCommit, string? path)
        {
            if (!this.repository.TryGetObject(headCommit.TreeId, out GitTree? headTree))
            {
                return null;
            }

            if (string.IsNullOrEmpty(path))
            {
                return headTree;
            }

            var entry = this.FindEntryByPath(headCommit, path);
            if (entry is null || !entry.FileMode.HasFlag(GitFileMode.Directory))
            {
                return null;
            }

            if (!this.repository.TryGetObject(entry.Target, out GitTree? tree))
            {
                return null;
            }

            return tree;
        }

        /// <summary>
        /// Splits on both '/' and '\' and drops empty segments, so "src//lib\a.cs" gives [src, lib,
        /// a.cs]. Every segment except the last must be a directory found at its level, otherwise
        /// the result is null.
        /// </summary>
        private GitTreeEntry? FindEntryByPath(GitCommit headCommit, string path)
        {
            if (!this.repository.TryGetObject(headCommit.TreeId, out GitTree? headTree))
            {
                return null;
            }

            var pathParts = path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
            var currentTree = headTree;
            for (var p = 0; p < pathParts.Length - 1; p++)
            {
                var found = false;
                foreach (var entry in currentTree.Entries)
                {
                    if (entry.Name != pathParts[p])
                    {
                        continue;
                    }

                    if (!entry.FileMode.HasFlag(GitFileMode.Directory))
                    {
                        return null;
                    }

                    if (!this.repository.TryGetObject(entry.Target, out currentTree))
                    {
                        return null;
                    }
                    found = true;
                    break;
                }

                if (!found)
                {
                    return null;
                }
            }

            // at this point, currentTree is the parent directory for the file we want for sure
            var filename = pathParts[^1];
            foreach (var entry in currentTree.Entries)
            {
                if (entry.Name == filename)
                {
                    return entry;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks back from the head and stops at the first commit where the path is missing or
        /// points at a different object. It returns the oldest commit seen in the unbroken run of
        /// matches. For example, if the history reads H(X), P1(X), P2(Y), the result is P1.
        /// </summary>
        private GitCommit GetLatestCommitFor(GitCommit headCommit, string itemPath, in GitSha1ObjectId currentTargetId)
        {
            var lastMatchingCommit = headCommit;

            foreach (var commit in this.repository.GetCommitHistory(headCommit))
            {
                var treeEntry = this.FindEntryByPath(commit, itemPath);
                if (treeEntry == null || treeEntry.Target != currentTargetId)
                {
                    return lastMatchingCommit;
                }

                lastMatchingCommit = commit;
            }

            return lastMatchingCommit;
        }

        /// <summary>
        /// Returns the matching entry with its path, including the entry's own name.
        /// </summary>
        private (GitTreeEntry Entry, string Path)? FindPathByObject(GitTree tree, string path, GitSha1ObjectId objectId)
        {
            foreach (var entry in tree.Entries)
            {
                // A directory entry whose tree cannot be loaded falls through to the id comparison
                // below instead of being searched.
                if (entry.FileMode == GitFileMode.Directory && this.repository.TryGetObject(entry.Target, out GitTree? subtree))
                {
                    var result = this.FindPathByObject(subtree, PathEx.Combine(path, entry.Name), objectId);
                    if (result == null)
                    {
                        continue;
                    }

                    return result;
                }

                if (entry.Target == objectId)
                {
                    return (entry, PathEx.Combine(path, entry.Name));
                }
            }

            return null;
        }
    }
}
