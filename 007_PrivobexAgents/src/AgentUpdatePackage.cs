using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

#nullable enable

namespace Privobex.Agents
{
    /// <summary>
    /// The program files of an agent, as sent to servers. A package folder is "deduplicated": files that are the
    /// same as the server's own are not kept twice; the folder's <see cref="SharedFilesListName"/> names them (one
    /// relative path a line) and they are read from the server's base folder.
    /// </summary>
    public sealed class AgentUpdatePackage : IDisposable
    {
        public const string SharedFilesListName = "shared-files.txt";

        private readonly List<Stream> openedStreams = [];
        private readonly object streamsLock = new();
        private string? contentDigest;
        private bool disposed;

        private AgentUpdatePackage(IReadOnlyList<PackageFile> files, string? contentDigest)
        {
            this.Files = files;
            this.contentDigest = contentDigest;
        }

        public IReadOnlyList<PackageFile> Files { get; }
        /// <summary>The SHA-256 (hex) of the files' names and contents, in name order.</summary>
        public string ContentDigest => this.contentDigest ??= ComputeDigest(this.Files.Select(f => (f.Name, (Func<Stream>)f.SourceOpen)));

        /// <summary>
        /// The package in <paramref name="directory"/>, with its shared files from <paramref name="baseDirectory"/>.
        /// <paramref name="contentDigest"/> is the digest already known for it, or null to compute it when asked.
        /// </summary>
        public static AgentUpdatePackage FromDeduplicatedDirectory(string directory, string baseDirectory, string? contentDigest)
        {
            if (!Directory.Exists(directory))
                throw new DirectoryNotFoundException($"The agent package folder {directory} was not found.");

            var files = new SortedDictionary<string, PackageFile>(StringComparer.Ordinal);
            foreach (var name in GetRelativeFiles(directory))
            {
                if (name != SharedFilesListName)
                    files[name] = new PackageFile(name, Path.Combine(directory, name));
            }

            var sharedList = Path.Combine(directory, SharedFilesListName);
            if (File.Exists(sharedList))
            {
                foreach (var line in File.ReadAllLines(sharedList))
                {
                    var name = line.Trim().Replace('\\', '/');
                    if (name.Length > 0)
                        files[name] = new PackageFile(name, Path.Combine(baseDirectory, name));
                }
            }

            var package = new AgentUpdatePackage(files.Values.ToList(), contentDigest);
            foreach (var file in package.Files)
                file.Package = package;
            return package;
        }

        /// <summary>The digest of named contents, the same for the same names and bytes whatever their order.</summary>
        public static string ComputeDigest(IEnumerable<(string Name, Func<Stream> Open)> files)
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            foreach (var (name, open) in files.OrderBy(f => f.Name, StringComparer.Ordinal))
            {
                sha.AppendData(Encoding.UTF8.GetBytes(name + "\0"));
                using var stream = open();
                sha.AppendData(BitConverter.GetBytes(stream.Length));
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    sha.AppendData(buffer, 0, read);
            }

            return Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        }

        public void Dispose()
        {
            lock (this.streamsLock)
            {
                if (this.disposed)
                    return;
                this.disposed = true;
                foreach (var s in this.openedStreams)
                    s.Dispose();
                this.openedStreams.Clear();
            }
        }

        /// <summary>The files under <paramref name="root"/>, as relative paths with '/' separators.</summary>
        internal static IEnumerable<string> GetRelativeFiles(string root) =>
            Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/'))
                .OrderBy(f => f, StringComparer.Ordinal);

        /// <summary>A file of the package: its relative path, last write time and contents.</summary>
        public sealed class PackageFile
        {
            private readonly string sourcePath;

            internal PackageFile(string name, string sourcePath)
            {
                this.Name = name;
                this.sourcePath = sourcePath;
            }

            public string Name { get; }
            public DateTime LastWriteTimeUtc => File.GetLastWriteTimeUtc(this.sourcePath);
            internal AgentUpdatePackage? Package { get; set; }

            /// <summary>Opens the file for reading; the package closes it when it is disposed.</summary>
            public Stream Open()
            {
                var stream = this.SourceOpen();
                if (this.Package != null)
                {
                    lock (this.Package.streamsLock)
                    {
                        ObjectDisposedException.ThrowIf(this.Package.disposed, this.Package);
                        this.Package.openedStreams.Add(stream);
                    }
                }
                return stream;
            }

            internal Stream SourceOpen() => new FileStream(this.sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
    }
}
