/*
 * Gives the SSH agent client's file operations. Each operation gets the client's SFTP connection
 * through SftpAsync, makes one or a few SFTP calls, and rethrows a failure as the SftpException
 * that SftpException.From makes of it. Paths are Unix-style with '/' separators, and the temp
 * folder comes from the client. Creating a directory walks the path from its start and makes each
 * missing level. Deleting one removes the tree depth-first, files before their folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.IO;
using Renci.SshNet;

namespace Privobex.Agents.Ssh
{
    partial class SshAgentClient
    {
        /// <summary>The server's files, over SFTP.</summary>
        public ILinuxFileOperationsExecuter GetFileOps() => new SshFileOperationsExecuter(this);

        /// <summary>The file operations of a server reached over SSH; SFTP's errors come as <see cref="SftpException"/>.</summary>
        private sealed class SshFileOperationsExecuter(SshAgentClient client) : ILinuxFileOperationsExecuter
        {
            public char DirectorySeparator => '/';
            public string TempPath => client.TempPath;

            public Task<IList<SlimFileSystemInfo>> GetFileSystemInfosAsync(string path, MaskingContext mask) => this.SftpAsync<IList<SlimFileSystemInfo>>(async sftp =>
            {
                var entries = new List<SlimFileSystemInfo>();
                await foreach (var entry in sftp.ListDirectoryAsync(path, default).ConfigureAwait(false))
                {
                    // SFTP listings include "." and "..", which are skipped here along with any
                    // name the mask rejects.
                    if (entry.Name is "." or ".." || !mask.IsMatch(entry.Name))
                        continue;
                    // Directories carry only their full name; files also carry their size and last
                    // write time in UTC.
                    entries.Add(entry.IsDirectory ? new SlimDirectoryInfo(entry.FullName) : new SlimFileInfo(entry.FullName, entry.Length, entry.LastWriteTimeUtc));
                }
                return entries;
            });

            public Task CreateDirectoryAsync(string path) => this.SftpAsync<object>(async sftp =>
            {
                // each missing parent is made in turn, from the root down
                var current = path.StartsWith('/') ? "/" : string.Empty;
                foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Joins the next part without doubling a slash. For "/a/b", current goes "/",
                    // then "/a", then "/a/b"; for "a/b" it goes "a", then "a/b". The split drops
                    // the empty parts left by "//" or a trailing slash.
                    current = current.Length == 0 || current.EndsWith('/') ? current + part : current + "/" + part;
                    // Each level is checked before it is created, so existing parents and an
                    // existing target are left as they are.
                    if (!await sftp.ExistsAsync(current, default).ConfigureAwait(false))
                        await sftp.CreateDirectoryAsync(current, default).ConfigureAwait(false);
                }
                return null;
            });

            public Task DeleteDirectoryAsync(string path) => this.SftpAsync<object>(async sftp =>
            {
                // A directory that isn't there makes this do nothing instead of failing.
                if (await sftp.ExistsAsync(path, default).ConfigureAwait(false))
                    await DeleteTreeAsync(sftp, path).ConfigureAwait(false);
                return null;
            });

            /// <summary>
            /// A directory at the path counts as no file. The attributes are read only when the
            /// path exists, because &amp;&amp; stops at false.
            /// </summary>
            public Task<bool> FileExistsAsync(string path) => this.SftpAsync(async sftp =>
                await sftp.ExistsAsync(path, default).ConfigureAwait(false) && !(await sftp.GetAttributesAsync(path, default).ConfigureAwait(false)).IsDirectory);

            public Task<byte[]> ReadFileBytesAsync(string path) => this.SftpAsync(async sftp =>
            {
                // The whole file is held in memory before its bytes are returned.
                using var buffer = new MemoryStream();
                await sftp.DownloadFileAsync(path, buffer, default).ConfigureAwait(false);
                return buffer.ToArray();
            });

            public Task WriteFileAsync(string path, Stream contents) => this.SftpAsync<object>(async sftp =>
            {
                await sftp.UploadFileAsync(contents, path, default).ConfigureAwait(false);
                return null;
            });

            public Task DeleteFileAsync(string path) => this.SftpAsync<object>(async sftp =>
            {
                await sftp.DeleteFileAsync(path, default).ConfigureAwait(false);
                return null;
            });

            /// <summary>
            /// Recursive: each subdirectory is emptied and removed before the loop moves on. The
            /// directory itself is removed last, once its entries are gone.
            /// </summary>
            private static async Task DeleteTreeAsync(SftpClient sftp, string path)
            {
                await foreach (var entry in sftp.ListDirectoryAsync(path, default).ConfigureAwait(false))
                {
                    // Following "." or ".." would recurse into the same directory or its parent.
                    if (entry.Name is "." or "..")
                        continue;
                    if (entry.IsDirectory)
                        await DeleteTreeAsync(sftp, entry.FullName).ConfigureAwait(false);
                    else
                        await sftp.DeleteFileAsync(entry.FullName, default).ConfigureAwait(false);
                }
                await sftp.DeleteDirectoryAsync(path, default).ConfigureAwait(false);
            }

            /// <summary>
            /// Every operation goes through here for the client's SFTP connection. An exception
            /// that SftpException.From turns into an SftpException is rethrown as that; any other
            /// passes through unchanged because the filter is false.
            /// </summary>
            private async Task<T> SftpAsync<T>(Func<SftpClient, Task<T>> action)
            {
                try
                {
                    return await action(await client.GetSftpClientAsync(default).ConfigureAwait(false)).ConfigureAwait(false);
                }
                catch (Exception ex) when (SftpException.From(ex) is SftpException sftpException)
                {
                    throw sftpException;
                }
            }
        }
    }
}
