/*
 * Carries out file operations on a server with the agent by sending each one as a
 * FileOperationCommand through the client, naming the operation, the path and, for writes, the
 * bytes. The client returns its result as an object, and each method casts it to what its
 * operation gives back: a list of entries, a flag or bytes. The separator and temp path come from
 * the environment the client reports. The Linux subclass adds only the Linux interface.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Agents.Commands.Product;
using Privobex.IO;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    /// <summary>The file operations of a server with the Privobex agent: each one is a command that the agent runs there.</summary>
    public class RemoteFileOperationsExecuter : IFileOperationsExecuter
    {
        private readonly PrivobexAgentClient client;

        public RemoteFileOperationsExecuter(PrivobexAgentClient client) => this.client = client;

        /// <summary>
        /// With no environment info yet, the comparison is false, so '/' is used, and TempPath is
        /// null.
        /// </summary>
        public char DirectorySeparator => this.client.EnvironmentInfo?.Platform == PrivobexAgentPlatform.Windows ? '\\' : '/';
        public string TempPath => this.client.EnvironmentInfo?.TempPath;

        public async Task<IList<SlimFileSystemInfo>> GetFileSystemInfosAsync(string path, MaskingContext mask)
        {
            // The agent lists every entry of the folder and the mask is applied here, so entries
            // the mask rejects are still sent over.
            var entries = (List<SlimFileSystemInfo>)await this.RunAsync(FileOperationCommand.FileOperation.List, path).ConfigureAwait(false);
            return entries.Where(e => mask.IsMatch(e.Name)).ToList();
        }
        public Task CreateDirectoryAsync(string path) => this.RunAsync(FileOperationCommand.FileOperation.CreateDirectory, path);
        public Task DeleteDirectoryAsync(string path) => this.RunAsync(FileOperationCommand.FileOperation.DeleteDirectory, path);
        public async Task<bool> FileExistsAsync(string path) => (bool)await this.RunAsync(FileOperationCommand.FileOperation.FileExists, path).ConfigureAwait(false);
        public async Task<byte[]> ReadFileBytesAsync(string path) => (byte[])await this.RunAsync(FileOperationCommand.FileOperation.ReadFileBytes, path).ConfigureAwait(false);
        public async Task WriteFileAsync(string path, Stream contents)
        {
            // The command carries the contents as one byte array, so the whole stream, from its
            // current position, is read into memory first.
            using var buffer = new MemoryStream();
            await contents.CopyToAsync(buffer).ConfigureAwait(false);
            await this.RunAsync(FileOperationCommand.FileOperation.WriteFile, path, buffer.ToArray()).ConfigureAwait(false);
        }
        public Task DeleteFileAsync(string path) => this.RunAsync(FileOperationCommand.FileOperation.DeleteFile, path);

        /// <summary>
        /// Data is left null for every operation except WriteFile.
        /// </summary>
        private Task<object> RunAsync(FileOperationCommand.FileOperation operation, string path, byte[] data = null) =>
            this.client.ExecuteCommandAsync(new FileOperationCommand { Operation = operation, Path = path, Data = data });
    }

    /// <summary>The file operations of a Linux server with the Privobex agent.</summary>
    public sealed class RemoteLinuxFileOperationsExecuter(PrivobexAgentClient client) : RemoteFileOperationsExecuter(client), ILinuxFileOperationsExecuter
    {
    }
}
