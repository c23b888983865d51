/*
 * Exercises git repository connections end to end against a local bare repository. Each test
 * registers a secure resource pointing at that repository, syncs it through GitConnection, and
 * then checks branch records, history, trees, diffs and lookups by object id. Most tests run once
 * per backend through the bool theory data. The Repositories fixture builds the bare repository
 * once per class by running the git command line in a working folder and cloning the result bare.
 * It also hands out copies and working clones, so a test that pushes leaves the shared remote
 * untouched. The last test stands apart: it checks that a cancelled waiter on the repository
 * reader-writer lock does not block a later reader.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BuildMaster.Core.Tests;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.Extensibility.Git;
using Privobex.Extensions.Git;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>
    /// The web application's git repositories, synced from a bare repository that the test makes (master with two
    /// commits, develop with a third and the tag v1) and browsed with either backend: LibGit2Sharp, or the newer
    /// engine when the UseNewGitBackend setting is on as the repository is first used.
    /// </summary>
    [Collection("Database")]
    public sealed class GitRepositoryTests(GitRepositoryTests.Repositories repositories) : IClassFixture<GitRepositoryTests.Repositories>
    {
        /// <summary>
        /// The shared bare remote built by the fixture. Tests that only read it use it directly,
        /// and the test that pushes takes a copy instead.
        /// </summary>
        private string Remote => repositories.Remote;

        [Theory, InlineData(false), InlineData(true)]
        public async Task SyncClonesTheRemoteAndRecordsItsBranches(bool newBackend)
        {
            var connection = await SyncAsync(this.Remote, newBackend);

            Assert.Equal(GitConnectionStatus.OK, connection.AhCache.ConnectionStatus);
            // The fixture checks master out again before cloning bare, so the bare repository's
            // HEAD, and therefore the default branch, is master.
            Assert.Equal("master", connection.AhCache.DefaultBranch);
            var branches = await connection.GetBranchesAsync().ToListAsync();
            // Order() sorts the names, so the assertion does not depend on the order in which
            // branches are returned.
            Assert.Equal(["develop", "master"], branches.Select(b => b.Name).Order());
            Assert.True(branches.Single(b => b.Name == "master").IsDefault);
            // develop's tip is the third commit. Trim strips any trailing newline that git keeps
            // on the message.
            Assert.Equal("third", branches.Single(b => b.Name == "develop").Commit.Message.Trim());
            // Branch names are also persisted against the secure resource id, separately from the
            // connection's own cache.
            Assert.Equal(["develop", "master"], RemoteGitRepoInfo.Load(connection.ResourceInfo.SecureResource_Id).Branches.Select(b => b.Name).Order());
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task BrowseListsCommitsFilesAndTheCommitThatLastChangedEach(bool newBackend)
        {
            // The local repository is disposable, and the using declaration releases it at the end
            // of the test.
            using var repo = await (await SyncAsync(this.Remote, newBackend)).GetLocalRepositoryAsync();
            var develop = new GitBrowseTarget(GitBrowseTargetType.Branch, "develop");

            // Commits come newest first. develop holds third, then second (its parent on master),
            // then the root commit first.
            Assert.Equal(["third", "second", "first"], repo.GetCommits(develop).Select(c => c.Message.Trim()));
            // skip 1, take 1 on [third, second, first] leaves only the second item, "second".
            Assert.Equal(["second"], repo.GetCommits(develop, skip: 1, take: 1).Select(c => c.Message.Trim()));
            Assert.Equal(["third"], repo.GetCommits(develop, take: 1).Select(c => c.Message.Trim()));
            var tree = repo.GetTree(develop).ToDictionary(t => t.Name);
            // a.txt was created in first and rewritten in second, so second is its latest change.
            // c.txt exists only since third.
            Assert.Equal("second", tree["a.txt"].LatestCommit.Message.Trim());
            Assert.Equal("third", tree["c.txt"].LatestCommit.Message.Trim());
            Assert.True(tree["sub"].Directory);
            // sub holds exactly one entry, b.txt, and Single fails the test if there were more or
            // none.
            var file = repo.GetTree(develop, "sub").Single();
            Assert.Equal("bee\n", repo.ReadBlobAsString(file.Id));
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task CompareTellsAddedFromModifiedFiles(bool newBackend)
        {
            using var repo = await (await SyncAsync(this.Remote, newBackend)).GetLocalRepositoryAsync();
            // master lists [second, first] newest first, so Last() is the root commit first.
            var first = repo.GetCommits(new GitBrowseTarget(GitBrowseTargetType.Branch, "master")).Last().Hash;

            // v1 was tagged on develop at third. Comparing first to third therefore covers a.txt
            // changed in second, sub/b.txt added in second and c.txt added in third.
            var changes = repo.GetTreeChanges(new GitBrowseTarget(GitBrowseTargetType.Commit, first), new GitBrowseTarget(GitBrowseTargetType.Tag, "v1")).ToDictionary(c => c.Path);

            Assert.Equal(["a.txt", "c.txt", "sub/b.txt"], changes.Keys.Order());
            Assert.Equal(TreeEntryChangeStatus.Modified, changes["a.txt"].Status);
            // a.txt went from "one\n" to "one\ntwo\n": one line added and none removed.
            Assert.Equal((1, 0), (changes["a.txt"].Additions, changes["a.txt"].Deletions));
            Assert.Equal(TreeEntryChangeStatus.Added, changes["c.txt"].Status);
            Assert.Null(changes["c.txt"].OldEntry);
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task AFileFoundByItsObjectIdHasItsWholePath(bool newBackend)
        {
            using var repo = await (await SyncAsync(this.Remote, newBackend)).GetLocalRepositoryAsync();
            var file = repo.GetTree(new GitBrowseTarget(GitBrowseTargetType.Branch, "master"), "sub").Single();

            // The lookup by blob id reports the path from the repository root, "sub/b.txt", not
            // just the file name.
            Assert.Equal("sub/b.txt", repo.GetTreeItem(file.Id, "master").Name);
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task AFileIsFoundByItsObjectIdOnABranchThatIsNotTheDefault(bool newBackend)
        {
            using var repo = await (await SyncAsync(this.Remote, newBackend)).GetLocalRepositoryAsync();
            var file = repo.GetTree(new GitBrowseTarget(GitBrowseTargetType.Branch, "develop"), "sub").Single();

            // ?. turns a missing item into a failed Equal rather than a NullReferenceException.
            Assert.Equal("sub/b.txt", repo.GetTreeItem(file.Id, "develop")?.Name);
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task ASecondSyncFetchesNewCommitsAndDropsDeletedBranches(bool newBackend)
        {
            // A private copy is used because this test pushes to its remote, and the other tests
            // share the fixture's remote.
            var remote = repositories.CopyOfRemote();
            var connection = await SyncAsync(remote, newBackend);
            var work = repositories.CloneOf(remote);
            repositories.Commit(work, "fourth", ("d.txt", "dee\n"));
            // Pushes master carrying the fourth commit and deletes develop on the remote through
            // the empty-source refspec.
            repositories.Git(work, "push -q origin master :develop");

            // The same connection syncs a second time, so it must both fetch new commits and drop
            // branches the remote no longer has.
            await connection.BeginSyncAsync(waitForCompletion: true);

            var branches = await connection.GetBranchesAsync().ToListAsync();
            // Single() also proves develop is gone: only master remains, at fourth.
            Assert.Equal("fourth", branches.Single().Commit.Message.Trim());
        }

        [Fact]
        public async Task ARepositoryUrlThatDoesNotAnswerIsARemoteError()
        {
            // A path beside the real remote that git never created, so the clone fails.
            var connection = await SyncAsync(Path.Combine(Path.GetDirectoryName(this.Remote), "missing.git"), false);

            Assert.Equal(GitConnectionStatus.RemoteError, connection.AhCache.ConnectionStatus);
            Assert.False(string.IsNullOrEmpty(connection.AhCache.ConnectionMessage));
            // A failed sync stores no branch record for the resource.
            Assert.Null(RemoteGitRepoInfo.Load(connection.ResourceInfo.SecureResource_Id));
        }

        [Fact]
        public async Task AReaderWaitingForTheRepositoryLockThatGivesUpDoesNotStopTheNextFromGettingIt()
        {
            var repoLock = new Privobex.BuildMaster.Web.WebApplication.AhReaderWriterLock();
            // The write lock is held, so both read requests below have to wait.
            await repoLock.AcquireWriteAsync();
            using var givenUp = new System.Threading.CancellationTokenSource();
            var abandoned = repoLock.AcquireReadAsync(givenUp.Token).AsTask();
            var waiting = repoLock.AcquireReadAsync().AsTask();
            // The first waiter is cancelled while still queued ahead of the second.
            givenUp.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => abandoned);

            // Releasing the write lock must now grant the read to the remaining waiter, not to the
            // cancelled one.
            repoLock.ReleaseWrite();

            // The ten-second bound turns a hang into a failed test.
            using var reader = await waiting.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(reader.Acquired);
        }

        /// <summary>
        /// The backend setting is written before the resource and connection are created, because
        /// the choice is made when the repository is first used. A fresh GUID in the resource name
        /// gives every call its own resource id, and so its own connection. Waiting for completion
        /// means the status and branch data are already set when this returns.
        /// </summary>
        private static async Task<GitConnection> SyncAsync(string url, bool newBackend)
        {
            BuildMasterConfig.Web.UseNewGitBackend = newBackend;
            var repository = new GenericGitRepository { RepositoryUrl = url, SyncLocal = true };
            var id = DB.SecureResources_CreateOrUpdateSecureResource("repo-" + Guid.NewGuid().ToString("N"), null, null, "R", Persistence.SerializeToPersistedObjectXml(repository)).Value;
            var connection = GitConnection.FromSecureResourceId(id);
            await connection.BeginSyncAsync(waitForCompletion: true);
            return connection;
        }

        /// <summary>One database for the class (the backends are kept per resource id for the process) and the remote.</summary>
        public sealed class Repositories : IAsyncLifetime
        {
            /// <summary>
            /// Owned by the fixture. Its data directory holds both the git folder and the web temp
            /// path.
            /// </summary>
            private readonly TestDatabase database = new();
            private string Folder => Path.Combine(this.database.DataDirectory, "git");
            public string Remote => Path.Combine(this.Folder, "remote.git");

            /// <summary>
            /// The database is set up and its scripts applied before the web temp path is pointed
            /// under its data directory. The commit history is built after that.
            /// </summary>
            public async Task InitializeAsync()
            {
                await this.database.InitializeAsync();
                await this.database.ApplyAllScriptsAsync();
                BuildMasterConfig.System.WebTempPath = Path.Combine(this.database.DataDirectory, "web");

                var work = Path.Combine(this.Folder, "work");
                Directory.CreateDirectory(work);
                this.Git(work, "init -q -b master");
                this.Commit(work, "first", ("a.txt", "one\n"));
                // second rewrites a.txt and adds sub/b.txt in one commit.
                this.Commit(work, "second", ("a.txt", "one\ntwo\n"), ("sub/b.txt", "bee\n"));
                this.Git(work, "checkout -q -b develop");
                // develop gains c.txt and the tag v1. master stays at second.
                this.Commit(work, "third", ("c.txt", "sea\n"));
                this.Git(work, "tag v1");
                this.Git(work, "checkout -q master");
                // The bare clone copies the work repository's refs, including develop and v1, from
                // the work folder.
                this.Git(this.Folder, $"clone -q --bare {work} {this.Remote}");
            }

            public Task DisposeAsync() => this.database.DisposeAsync();

            /// <summary>
            /// Makes a separate bare clone of the shared remote under a fresh GUID name, for tests
            /// that change their remote.
            /// </summary>
            public string CopyOfRemote()
            {
                var copy = Path.Combine(this.Folder, Guid.NewGuid().ToString("N") + ".git");
                this.Git(this.Folder, $"clone -q --bare {this.Remote} {copy}");
                return copy;
            }

            /// <summary>
            /// Makes a working clone on master whose origin is the given remote, so commits made in
            /// it can be pushed back.
            /// </summary>
            public string CloneOf(string remote)
            {
                var clone = Path.Combine(this.Folder, Guid.NewGuid().ToString("N"));
                this.Git(this.Folder, $"clone -q -b master {remote} {clone}");
                return clone;
            }

            /// <summary>
            /// Writes each file, creating parent folders for paths such as sub/b.txt, and stages
            /// everything with add -A before committing. The author identity is passed with -c, so
            /// no git configuration on the machine is needed.
            /// </summary>
            public void Commit(string work, string message, params (string Path, string Text)[] files)
            {
                foreach (var (path, text) in files)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(work, path)));
                    File.WriteAllText(Path.Combine(work, path), text);
                }
                this.Git(work, "add -A");
                this.Git(work, $"-c user.name=Tester -c user.email=tester@example.invalid commit -q -m {message}");
            }

            /// <summary>
            /// Runs git synchronously in the given folder. Any nonzero exit fails the test, with
            /// the arguments and git's error output in the message.
            /// </summary>
            public void Git(string folder, string arguments)
            {
                // every commit in the same second, so that only the repository's order tells them apart
                var date = "2024-01-01T00:00:00Z";
                var start = new ProcessStartInfo("git", arguments) { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
                start.Environment["GIT_AUTHOR_DATE"] = date;
                start.Environment["GIT_COMMITTER_DATE"] = date;
                using var git = Process.Start(start);
                git.WaitForExit();
                Assert.True(git.ExitCode == 0, "git " + arguments + ": " + git.StandardError.ReadToEnd());
            }
        }
    }
}
