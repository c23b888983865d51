/*
 * Keeps a raft inside one zip archive: each item is an entry "Type/name" under the repository's
 * Prefix, and nested projects sit under the projects folder at a longer Prefix. Each read, write
 * and delete opens the archive itself and closes it before returning, so no handle is held between
 * calls. Reads copy the matching entries into memory so items stay readable after the archive
 * closes; writes and deletes open it for update, which saves on disposal. A project-scoped view is
 * a new instance sharing FileName with a longer Prefix. Items always report version "1".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;

namespace Privobex.Extensions.RaftRepositories
{
    /// <summary>
    /// A raft kept in a zip file laid out as <see cref="RaftRepository2.SaveToZipAsync"/> writes it: "ItemType/ItemName"
    /// entries, and a "$Projects/project/" folder per project. It keeps one version of each item.
    /// </summary>
    [DisplayName("Zip File")]
    public sealed class ZipRaftRepository2 : RaftRepository2
    {
        [Persistent]
        public string FileName { get; set; }
        /// <summary>
        /// The folder within the archive this repository sees ("" for the whole archive).
        /// </summary>
        private string Prefix { get; init; } = string.Empty;

        /// <summary>
        /// The matching items are all read into memory first, then yielded; cancellation is checked
        /// between items, not during the read.
        /// </summary>
        public override async IAsyncEnumerable<RaftItem2> GetRaftItemsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            foreach (var item in this.ReadItems())
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return item;
            }

            // Nothing is awaited here; this line only keeps the method an async iterator.
            await Task.CompletedTask.ConfigureAwait(false);
        }
        /// <summary>
        /// Scans every item under this Prefix; the name comparison ignores case.
        /// </summary>
        public override IAsyncEnumerable<RaftItem2> GetRaftItemVersionsAsync(RaftItemType type, string name, CancellationToken cancellationToken = default)
            => this.GetRaftItemsAsync(cancellationToken).Where(i => i.ItemType == type && string.Equals(i.ItemName, name, StringComparison.OrdinalIgnoreCase));

        public override async Task WriteRaftItemAsync(RaftItemType type, string name, Stream content, DateTimeOffset? lastWriteTime = null, string modifiedByUser = null, CancellationToken cancellationToken = default)
        {
            using var zip = ZipFile.Open(this.FileName, ZipArchiveMode.Update);
            // Entry names always use '/' and the enum's name, matching what ReadItems parses back.
            var entryName = this.Prefix + type + "/" + name;
            // A zip archive can hold several entries of one name, so the old entry is removed
            // first to keep a single version per item.
            zip.GetEntry(entryName)?.Delete();
            var entry = zip.CreateEntry(entryName);
            // With no time given, the current local time is used.
            entry.LastWriteTime = lastWriteTime ?? DateTimeOffset.Now;
            // Declared after zip, so it is disposed first, finishing the entry before the archive
            // is saved on its own disposal.
            using var entryStream = entry.Open();
            await content.CopyToAsync(entryStream, cancellationToken).ConfigureAwait(false);
        }
        public override Task DeleteRaftItemAsync(RaftItemType type, string name, CancellationToken cancellationToken = default)
        {
            using var zip = ZipFile.Open(this.FileName, ZipArchiveMode.Update);
            // A missing entry is ignored; disposing the archive saves the removal.
            zip.GetEntry(this.Prefix + type + "/" + name)?.Delete();
            return Task.CompletedTask;
        }

        public override async IAsyncEnumerable<string> GetProjectsAsync(bool recursive, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The names are read in one pass and the archive closed before anything is yielded.
            var projects = this.ReadProjects();
            foreach (var project in projects)
            {
                yield return project;
                if (recursive)
                {
                    // Recursion goes through a scoped view, whose own ReadProjects opens the
                    // archive again at the nested prefix; names come back joined with '/',
                    // depth-first.
                    using var scope = await this.GetProjectScopedRaftRepositoryAsync(project, cancellationToken).ConfigureAwait(false);
                    await foreach (var nested in scope.GetProjectsAsync(true, cancellationToken).ConfigureAwait(false))
                        yield return project + "/" + nested;
                }
            }
        }
        public override Task<RaftRepository2> GetProjectScopedRaftRepositoryAsync(string project, CancellationToken cancellationToken = default)
        {
            var prefix = this.Prefix;
            // Each segment appends the projects folder and the name, so with that folder named P,
            // "a/b" from the root gives "P/a/P/b/"; empty segments are dropped.
            foreach (var part in project.Split('/', StringSplitOptions.RemoveEmptyEntries))
                prefix += ProjectsFolder + "/" + part + "/";

            return Task.FromResult<RaftRepository2>(new ZipRaftRepository2 { FileName = this.FileName, Prefix = prefix, RaftName = this.RaftName });
        }

        private List<RaftItem2> ReadItems()
        {
            using var zip = ZipFile.OpenRead(this.FileName);
            var items = new List<RaftItem2>();
            foreach (var entry in zip.Entries)
            {
                // Skips entries outside this Prefix and directory entries, whose names end with
                // '/'.
                if (!entry.FullName.StartsWith(this.Prefix, StringComparison.Ordinal) || entry.FullName.EndsWith('/'))
                    continue;

                // Splits only at the first '/', so the name keeps any further slashes: "Type/x/y"
                // gives the name "x/y".
                var path = entry.FullName[this.Prefix.Length..].Split('/', 2);
                // Enum.TryParse also takes numeric text, so the int check drops entries whose
                // first segment is a number; a type name must match case-sensitively.
                if (path.Length == 2 && Enum.TryParse<RaftItemType>(path[0], out var type) && !int.TryParse(path[0], out _))
                {
                    // The content is copied out now because the archive is closed when this method
                    // returns.
                    using var stream = entry.Open();
                    using var buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    items.Add(new ZipRaftItem(type, path[1], entry.LastWriteTime, buffer.ToArray()));
                }
            }

            return items;
        }
        private List<string> ReadProjects()
        {
            using var zip = ZipFile.OpenRead(this.FileName);
            // Only entries below this level's projects folder count; the first segment after it is
            // a project name, and deeper projects are reached through scoped views.
            var folder = this.Prefix + ProjectsFolder + "/";
            // With the folder named P, entries "P/a/T/x" and "P/A/T/y" give just "a", since
            // Distinct ignores case and keeps the first; the folder entry "P/" gives "" and is
            // dropped.
            return zip.Entries
                .Where(e => e.FullName.StartsWith(folder, StringComparison.Ordinal))
                .Select(e => e.FullName[folder.Length..].Split('/')[0])
                .Where(p => p.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Holds an entry's content as a byte array; each OpenRead returns a new read-only stream
        /// over it, so an item can be read many times and after the archive closes.
        /// </summary>
        private sealed class ZipRaftItem(RaftItemType type, string name, DateTimeOffset lastWriteTime, byte[] content) : RaftItem2
        {
            public override RaftItemType ItemType => type;
            public override string ItemName => name;
            public override string ItemVersion => "1";
            public override long? ItemSize => content.Length;
            public override DateTimeOffset LastWriteTime => lastWriteTime;
            public override string ModifiedByUser => null;

            public override Stream OpenRead() => new MemoryStream(content, false);
        }
    }
}
