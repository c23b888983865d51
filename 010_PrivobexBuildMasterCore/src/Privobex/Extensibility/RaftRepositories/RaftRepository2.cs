using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Documentation;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.Extensibility.RaftRepositories
{
    /// <summary>
    /// Where a raft's items are kept (the database, a git repository, a zip file, ...). A raft may hold
    /// projects, each with items of its own, reached through <see cref="GetProjectScopedRaftRepositoryAsync"/>.
    /// Writes may be held until <see cref="CommitAsync"/>.
    /// </summary>
    public abstract class RaftRepository2 : IDisposable
    {
        /// <summary>
        /// The raft items go to when no other is named.
        /// </summary>
        public const string DefaultName = "Default";

        /// <summary>
        /// The folder of an archive (<see cref="SaveToZipAsync"/>) that holds one folder per project.
        /// </summary>
        protected internal const string ProjectsFolder = "$Projects";

        public string RaftName { get; set; }

        /// <summary>
        /// Where the raft keeps its items, as the raft lists show it; by default the kind of raft (its display name).
        /// </summary>
        public virtual RichDescription GetDescription()
        {
            var type = this.GetType();
            return new RichDescription(new Hilite((System.Reflection.CustomAttributeExtensions.GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>(type))?.DisplayName ?? type.Name));
        }

        /// <summary>
        /// The latest version of every item at this scope.
        /// </summary>
        public abstract IAsyncEnumerable<RaftItem2> GetRaftItemsAsync(CancellationToken cancellationToken = default);
        public IAsyncEnumerable<RaftItem2> GetRaftItemsAsync(RaftItemType type, CancellationToken cancellationToken = default)
            => this.GetRaftItemsAsync(cancellationToken).Where(i => i.ItemType == type);
        /// <summary>
        /// Every version of the item, the latest first; none when there is no such item.
        /// </summary>
        public abstract IAsyncEnumerable<RaftItem2> GetRaftItemVersionsAsync(RaftItemType type, string name, CancellationToken cancellationToken = default);

        public abstract Task WriteRaftItemAsync(RaftItemType type, string name, Stream content, DateTimeOffset? lastWriteTime = null, string modifiedByUser = null, CancellationToken cancellationToken = default);
        public async Task WriteRaftItemAsync(RaftItemType type, string name, byte[] content, DateTimeOffset? lastWriteTime = null, string modifiedByUser = null, CancellationToken cancellationToken = default)
        {
            using var stream = new MemoryStream(content, false);
            await this.WriteRaftItemAsync(type, name, stream, lastWriteTime, modifiedByUser, cancellationToken).ConfigureAwait(false);
        }
        public Task WriteRaftItemAsync(RaftItemType type, string name, string content, DateTimeOffset? lastWriteTime = null, string modifiedByUser = null, CancellationToken cancellationToken = default)
            => this.WriteRaftItemAsync(type, name, new UTF8Encoding(false).GetBytes(content ?? string.Empty), lastWriteTime, modifiedByUser, cancellationToken);
        public abstract Task DeleteRaftItemAsync(RaftItemType type, string name, CancellationToken cancellationToken = default);

        /// <summary>
        /// The names of the projects at this scope; with <paramref name="recursive"/> also those nested in them,
        /// as paths joined by '/'.
        /// </summary>
        public abstract IAsyncEnumerable<string> GetProjectsAsync(bool recursive, CancellationToken cancellationToken = default);
        /// <summary>
        /// The items of a project, as a repository of their own; the caller disposes it.
        /// </summary>
        public abstract Task<RaftRepository2> GetProjectScopedRaftRepositoryAsync(string project, CancellationToken cancellationToken = default);

        /// <summary>
        /// Stores what was written since the last commit, in the name of <paramref name="user"/>; repositories
        /// that write at once have nothing to do.
        /// </summary>
        public virtual Task CommitAsync(IUserDirectoryUser user, CancellationToken cancellationToken = default) => Task.CompletedTask;

        /// <summary>
        /// Writes the latest version of every item, this scope's and its projects', to a zip archive:
        /// "ItemType/ItemName" entries, and the same under "$Projects/project/" for each project.
        /// </summary>
        public async Task SaveToZipAsync(Stream output, CancellationToken cancellationToken = default)
        {
            using var zip = new ZipArchive(output, ZipArchiveMode.Create, true);
            await WriteScopeAsync(this, string.Empty).ConfigureAwait(false);

            async Task WriteScopeAsync(RaftRepository2 scope, string prefix)
            {
                await foreach (var item in scope.GetRaftItemsAsync(cancellationToken).ConfigureAwait(false))
                {
                    var entry = zip.CreateEntry(prefix + item.ItemType + "/" + item.ItemName);
                    entry.LastWriteTime = item.LastWriteTime;
                    using var entryStream = entry.Open();
                    using var itemStream = item.OpenRead();
                    await itemStream.CopyToAsync(entryStream, cancellationToken).ConfigureAwait(false);
                }

                await foreach (var project in scope.GetProjectsAsync(false, cancellationToken).ConfigureAwait(false))
                {
                    using var projectScope = await scope.GetProjectScopedRaftRepositoryAsync(project, cancellationToken).ConfigureAwait(false);
                    await WriteScopeAsync(projectScope, prefix + ProjectsFolder + "/" + project + "/").ConfigureAwait(false);
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
