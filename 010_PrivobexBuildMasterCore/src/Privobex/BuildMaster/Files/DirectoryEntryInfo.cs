using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Privobex.BuildMaster.Files
{
    /// <summary>A directory of a file tree (such as an artifact's zip), with paths from the tree's root ("/dir/sub").</summary>
    public sealed class DirectoryEntryInfo
    {
        public DirectoryEntryInfo(string name, string path, IEnumerable<DirectoryEntryInfo> subDirectories, IEnumerable<FileEntryInfo> files)
        {
            this.Name = name;
            this.Path = path;
            this.SubDirectories = subDirectories.ToList();
            this.Files = files.ToList();
        }

        public string Name { get; }
        public string Path { get; }
        public IReadOnlyList<DirectoryEntryInfo> SubDirectories { get; }
        public IReadOnlyList<FileEntryInfo> Files { get; }
    }

    public sealed class FileEntryInfo
    {
        public FileEntryInfo(string name, string path, long size, DateTime lastWriteTime)
        {
            this.Name = name;
            this.Path = path;
            this.Size = size;
            this.LastWriteTime = lastWriteTime;
        }

        public string Name { get; }
        public string Path { get; }
        public long Size { get; }
        public DateTime LastWriteTime { get; }
    }

    /// <summary>Gathers a file tree one entry at a time, then makes it a <see cref="DirectoryEntryInfo"/>.</summary>
    public sealed class DirectoryEntryBuilder
    {
        private readonly List<(string name, long size, DateTime lastWriteTime)> files = [];

        public DirectoryEntryBuilder(string name)
        {
            this.Name = name;
            this.Directories = new DirectoryCollection();
        }

        public string Name { get; }
        public DirectoryCollection Directories { get; }

        public void AddFile(string name, long size, DateTime lastWriteTime) => this.files.Add((name, size, lastWriteTime));

        /// <param name="path">This directory's path; its entries' paths follow from it.</param>
        public DirectoryEntryInfo ToDirectoryEntryInfo(string path)
        {
            string prefix = path.EndsWith('/') ? path : path + "/";
            return new DirectoryEntryInfo(
                this.Name,
                path,
                this.Directories.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).Select(d => d.ToDirectoryEntryInfo(prefix + d.Name)),
                this.files.OrderBy(f => f.name, StringComparer.OrdinalIgnoreCase).Select(f => new FileEntryInfo(f.name, prefix + f.name, f.size, f.lastWriteTime)));
        }

        public sealed class DirectoryCollection : IEnumerable<DirectoryEntryBuilder>
        {
            private readonly List<DirectoryEntryBuilder> items = [];

            public DirectoryEntryBuilder Add(string name)
            {
                var builder = new DirectoryEntryBuilder(name);
                this.items.Add(builder);
                return builder;
            }

            public IEnumerator<DirectoryEntryBuilder> GetEnumerator() => this.items.GetEnumerator();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();
        }
    }

    /// <summary>Facts about the machine's file system, asked of an agent through its remote method executer.</summary>
    public static class SystemEntryInfo
    {
        /// <summary>The names of the ready drives (on Linux, the mount points).</summary>
        public static string[] GetDriveNames() => DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.Name).ToArray();
    }
}
