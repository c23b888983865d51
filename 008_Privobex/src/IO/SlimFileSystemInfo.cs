using System;

namespace Privobex.IO
{
    /// <summary>
    /// A file or directory entry named by its full path, on this machine or an agent's.
    /// </summary>
    public abstract class SlimFileSystemInfo
    {
        private protected SlimFileSystemInfo(string fullName) => this.FullName = fullName;

        public string FullName { get; }
        public string Name => PathEx.GetFileName(this.FullName.TrimEnd('/', '\\'));
    }

    public sealed class SlimFileInfo : SlimFileSystemInfo
    {
        public SlimFileInfo(string fullName, long size, DateTime lastWriteTimeUtc) : base(fullName)
        {
            this.Size = size;
            this.LastWriteTimeUtc = lastWriteTimeUtc;
        }

        public long Size { get; }
        public DateTime LastWriteTimeUtc { get; }
    }

    public sealed class SlimDirectoryInfo : SlimFileSystemInfo
    {
        public SlimDirectoryInfo(string fullName) : base(fullName)
        {
        }
    }
}
