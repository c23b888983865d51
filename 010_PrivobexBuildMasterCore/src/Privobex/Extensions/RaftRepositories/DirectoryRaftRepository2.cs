/*
 * Keeps a raft's items as plain files: each item is a file named after it, inside a folder named
 * after its RaftItemType. Nested projects are whole repositories under their parent's projects
 * folder. Reads walk the folders directly, and writes and deletes touch one file. A project-scoped
 * view is just a new instance whose RepositoryPath points into that folder, so every member works
 * the same at any depth. There is no history: each item reports version "1".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Documentation;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;

namespace Privobex.Extensions.RaftRepositories
{
    /// <summary>
    /// A raft kept in a folder on disk, laid out as a raft archive is: an "ItemType/ItemName" file per item and a
    /// "$Projects/project/" folder per project. It keeps one version of each item; deleting the raft leaves the folder.
    /// </summary>
    [DisplayName("Disk Folder")]
    public sealed class DirectoryRaftRepository2 : RaftRepository2
    {
        [Persistent]
        public string RepositoryPath { get; set; }

        public override RichDescription GetDescription() => new("Folder ", new Hilite(this.RepositoryPath));

        /// <summary>
        /// A missing or unset folder yields no items rather than an error, since Directory.Exists
        /// returns false for both.
        /// </summary>
        public override async IAsyncEnumerable<RaftItem2> GetRaftItemsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (!Directory.Exists(this.RepositoryPath))
                yield break;

            foreach (var typeFolder in Directory.EnumerateDirectories(this.RepositoryPath))
            {
                var typeName = Path.GetFileName(typeFolder);
                // Enum.TryParse also accepts numeric text, so a folder named "2" would map to a
                // type by its value; the int check drops such folders, keeping only those named
                // exactly, case-sensitively, by a type name.
                if (!Enum.TryParse<RaftItemType>(typeName, out var type) || int.TryParse(typeName, out _))
                    continue;

                foreach (var file in Directory.EnumerateFiles(typeFolder))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new FileRaftItem(type, new FileInfo(file));
                }
            }

            // Nothing is awaited here; this line only keeps the method an async iterator.
            await Task.CompletedTask.ConfigureAwait(false);
        }
        /// <summary>
        /// Scans every item in the raft, so the cost grows with its size; the name comparison
        /// ignores case.
        /// </summary>
        public override IAsyncEnumerable<RaftItem2> GetRaftItemVersionsAsync(RaftItemType type, string name, CancellationToken cancellationToken = default)
            => this.GetRaftItemsAsync(cancellationToken).Where(i => i.ItemType == type && string.Equals(i.ItemName, name, StringComparison.OrdinalIgnoreCase));

        public override async Task WriteRaftItemAsync(RaftItemType type, string name, Stream content, DateTimeOffset? lastWriteTime = null, string modifiedByUser = null, CancellationToken cancellationToken = default)
        {
            var path = this.GetItemPath(type, name);
            // Creates the type folder, and any missing parents, on the first write of that type;
            // it does nothing when the folder exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var file = File.Create(path))
                await content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
            // Set only after the file is closed, because writing the content would move the write
            // time to now; with no time given, the current UTC time is used.
            File.SetLastWriteTimeUtc(path, (lastWriteTime ?? DateTimeOffset.UtcNow).UtcDateTime);
        }
        public override Task DeleteRaftItemAsync(RaftItemType type, string name, CancellationToken cancellationToken = default)
        {
            File.Delete(this.GetItemPath(type, name));
            return Task.CompletedTask;
        }

        public override async IAsyncEnumerable<string> GetProjectsAsync(bool recursive, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var projectsFolder = Path.Combine(this.RepositoryPath, ProjectsFolder);
            if (!Directory.Exists(projectsFolder))
                yield break;

            // Depth-first: a project is yielded before its nested ones, which come back prefixed
            // with its name, e.g. "a", then "a/b", then "a/b/c".
            foreach (var project in Directory.EnumerateDirectories(projectsFolder).Select(Path.GetFileName))
            {
                yield return project;
                if (recursive)
                {
                    using var scope = await this.GetProjectScopedRaftRepositoryAsync(project, cancellationToken).ConfigureAwait(false);
                    await foreach (var nested in scope.GetProjectsAsync(true, cancellationToken).ConfigureAwait(false))
                        yield return project + "/" + nested;
                }
            }
        }
        public override Task<RaftRepository2> GetProjectScopedRaftRepositoryAsync(string project, CancellationToken cancellationToken = default)
        {
            var path = this.RepositoryPath;
            // Each segment steps into the projects folder of the level above, so "a/b" gives
            // RepositoryPath, projects folder, "a", projects folder, "b"; leading, trailing or
            // doubled slashes give empty segments, which are dropped.
            foreach (var part in project.Split('/', StringSplitOptions.RemoveEmptyEntries))
                path = Path.Combine(path, ProjectsFolder, part);

            // The folder need not exist: reads of a missing folder yield nothing, and the first
            // write creates it.
            return Task.FromResult<RaftRepository2>(new DirectoryRaftRepository2 { RepositoryPath = path, RaftName = this.RaftName });
        }

        /// <summary>
        /// The enum's name as the folder name matches what GetRaftItemsAsync parses back; the name
        /// becomes the file name.
        /// </summary>
        private string GetItemPath(RaftItemType type, string name) => Path.Combine(this.RepositoryPath, type.ToString(), name);

        /// <summary>
        /// Wraps one file found on disk; its content is not buffered but opened anew on each
        /// OpenRead call.
        /// </summary>
        private sealed class FileRaftItem(RaftItemType type, FileInfo file) : RaftItem2
        {
            public override RaftItemType ItemType => type;
            public override string ItemName => file.Name;
            public override string ItemVersion => "1";
            public override long? ItemSize => file.Length;
            public override DateTimeOffset LastWriteTime => file.LastWriteTimeUtc;
            public override string ModifiedByUser => null;

            public override Stream OpenRead() => file.OpenRead();
        }
    }
}
