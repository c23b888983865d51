/*
 * Carries out file operations directly on this machine through System.IO. Most members finish
 * synchronously and return completed tasks, so their errors are thrown at the call rather than
 * through the task. Reading and writing file contents are the only awaited I/O.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.IO;

namespace Privobex.BuildMaster.Extensibility.Agents.Local
{
    /// <summary>The file operations of the local agent: this machine's files, through System.IO.</summary>
    internal sealed class LocalFileOperationsExecuter : ILinuxFileOperationsExecuter
    {
        public char DirectorySeparator => Path.DirectorySeparatorChar;
        /// <summary>The service's temporary directory setting, else a BuildMaster directory in the system's temporary directory.</summary>
        public string TempPath => AH.CoalesceString(BuildMasterConfig.System.ServiceTempPath, Path.Combine(Path.GetTempPath(), "BuildMaster"));

        /// <summary>
        /// Lists only the directory's direct entries, keeping those whose name matches the mask.
        /// Files carry their size and last write time in UTC. A missing directory throws.
        /// </summary>
        public Task<IList<SlimFileSystemInfo>> GetFileSystemInfosAsync(string path, MaskingContext mask)
        {
            var directory = new DirectoryInfo(path);
            IList<SlimFileSystemInfo> entries = directory.EnumerateFileSystemInfos()
                .Where(e => mask.IsMatch(e.Name))
                .Select(e => e is FileInfo f ? (SlimFileSystemInfo)new SlimFileInfo(f.FullName, f.Length, f.LastWriteTimeUtc) : new SlimDirectoryInfo(e.FullName))
                .ToList();
            return Task.FromResult(entries);
        }

        public Task CreateDirectoryAsync(string path)
        {
            // Missing parent directories are created too, and an existing directory is not an
            // error.
            Directory.CreateDirectory(path);
            return Task.CompletedTask;
        }

        public Task DeleteDirectoryAsync(string path)
        {
            // A missing directory is not an error. Otherwise everything under it is deleted as
            // well.
            if (Directory.Exists(path))
                Directory.Delete(path, true);
            return Task.CompletedTask;
        }

        public Task<bool> FileExistsAsync(string path) => Task.FromResult(File.Exists(path));

        public Task<byte[]> ReadFileBytesAsync(string path) => File.ReadAllBytesAsync(path);

        public async Task WriteFileAsync(string path, Stream contents)
        {
            // An existing file is truncated. The contents are copied from the stream's current
            // position, and the file is closed when the method ends.
            await using var file = File.Create(path);
            await contents.CopyToAsync(file).ConfigureAwait(false);
        }

        public Task DeleteFileAsync(string path)
        {
            // File.Delete does not throw when the file does not exist.
            File.Delete(path);
            return Task.CompletedTask;
        }
    }
}
