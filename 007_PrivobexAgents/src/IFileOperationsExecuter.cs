using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Privobex.IO;

namespace Privobex.Agents
{
    /// <summary>
    /// An agent service that works with the files of its server: this machine's for the local agent, a
    /// remote server's for the other agents. Paths are the server's own, written with
    /// <see cref="DirectorySeparator"/>.
    /// </summary>
    public interface IFileOperationsExecuter
    {
        /// <summary>The server's directory separator: \ on Windows, / elsewhere.</summary>
        char DirectorySeparator { get; }
        /// <summary>The directory on the server under which executions get their working directories.</summary>
        string TempPath { get; }

        /// <summary>The files and directories under <paramref name="path"/> that <paramref name="mask"/> takes.</summary>
        Task<IList<SlimFileSystemInfo>> GetFileSystemInfosAsync(string path, MaskingContext mask);
        /// <summary>The files and directories directly in <paramref name="path"/>.</summary>
        Task<IList<SlimFileSystemInfo>> GetFileSystemInfosAsync(string path) => this.GetFileSystemInfosAsync(path, MaskingContext.Default);
        /// <summary>Creates the directory and any missing parents; an existing directory is left as it is.</summary>
        Task CreateDirectoryAsync(string path);
        /// <summary>Deletes the directory with everything in it; a missing directory is no error.</summary>
        Task DeleteDirectoryAsync(string path);
        Task<bool> FileExistsAsync(string path);
        Task<byte[]> ReadFileBytesAsync(string path);
        /// <summary>Writes <paramref name="contents"/> to the file, replacing it when it exists.</summary>
        Task WriteFileAsync(string path, Stream contents);
        Task DeleteFileAsync(string path);
    }

    /// <summary>The file operations of a Linux server (the agents that serve Linux offer this type as well).</summary>
    public interface ILinuxFileOperationsExecuter : IFileOperationsExecuter
    {
    }
}
