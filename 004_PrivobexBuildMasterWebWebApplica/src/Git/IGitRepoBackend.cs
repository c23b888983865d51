/*
 * Defines the contract for a Git repository backend that works on a local clone path. Static
 * abstract members let generic code test for, clone and open a repository through TSelf before any
 * instance exists. The opened instance then fetches, lists branches and commits, reads trees and
 * blobs, and compares trees, and it is disposable.
 */
using Privobex.Extensibility.Git;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Web.WebApplication.Git
{
    /// <summary>
    /// Called for each file during TraverseTree with its path and object id, plus a function that
    /// opens the blob stream only when invoked.
    /// </summary>
    internal delegate bool TraverseGitTreeFile(string path, string objectId, Func<Stream> openBlob);

    internal interface IGitRepoBackend<TSelf> : IDisposable
        where TSelf : IGitRepoBackend<TSelf>
    {
        static abstract bool IsRepository(string localPath);
        static abstract Task CloneAsync(string url, string localPath, string username, string password, bool ignoreCertificateCheck, Action<string> progressMessage, CancellationToken cancellationToken);
        static abstract TSelf Open(string localPath);
        Task FetchAsync(string username, string password, bool ignoreCertificateCheck, Action<string> progressMessage, CancellationToken cancellationToken);
        IEnumerable<(string Name, GitCommitInfo Commit)> GetBranches();
        IEnumerable<GitCommitInfo> GetCommits(GitBrowseTarget latest, GitBrowseTarget? until = null, int? skip = null, int? take = null);
        GitCommitInfo GetCommit(string hash);
        IEnumerable<GitTreeItem> GetTree(GitBrowseTarget target, string path = null);
        string ReadBlobAsString(string blobId);
        Stream OpenBlob(string blobId);
        GitTreeItem GetTreeItem(string objectId, string branch);
        IEnumerable<TreeEntryChange> GetTreeChanges(GitBrowseTarget oldTarget, GitBrowseTarget newTarget);
        void TraverseTree(GitBrowseTarget target, TraverseGitTreeFile callback);
    }
}
