/*
 * Reads, writes, lists and deletes files on the PowerShell server by sending short scripts through
 * the client's InvokeAsync, with the path always passed as a script parameter. Folder listings
 * come back as pipe-separated text lines that are parsed here. File contents cross the connection
 * as base64 strings, a whole file at a time, so each transfer is held fully in memory on both
 * sides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading.Tasks;
using Privobex.IO;

namespace Privobex.Agents.PowerShell
{
    partial class PowerShellAgentClient
    {
        /// <summary>The server's files, through PowerShell in the remote runspace.</summary>
        public IFileOperationsExecuter GetFileOps() => new PowerShellFileOperationsExecuter(this);

        private sealed class PowerShellFileOperationsExecuter(PowerShellAgentClient client) : IFileOperationsExecuter
        {
            public char DirectorySeparator => '\\';
            public string TempPath => client.TempPath;

            public async Task<IList<SlimFileSystemInfo>> GetFileSystemInfosAsync(string path, MaskingContext mask)
            {
                // Each child becomes "D|full name" or "F|length|last-write UTC ticks|full name".
                // -Force also lists hidden and system items.
                var items = await this.RunAsync("param($path) Get-ChildItem -LiteralPath $path -Force | ForEach-Object { if ($_.PSIsContainer) { 'D|' + $_.FullName } else { 'F|' + $_.Length + '|' + $_.LastWriteTimeUtc.Ticks + '|' + $_.FullName } }", path).ConfigureAwait(false);
                var entries = new List<SlimFileSystemInfo>();
                foreach (var item in items.Select(i => i?.ToString()).Where(i => i != null))
                {
                    // A limit of four parts keeps the full name whole as the last part.
                    var parts = item.Split('|', 4);
                    var entry = parts[0] == "D" ? (SlimFileSystemInfo)new SlimDirectoryInfo(parts[1]) : new SlimFileInfo(parts[3], long.Parse(parts[1]), new DateTime(long.Parse(parts[2]), DateTimeKind.Utc));
                    // The mask is applied here, on this side, to each entry's name after the whole
                    // folder has been listed.
                    if (mask.IsMatch(entry.Name))
                        entries.Add(entry);
                }
                return entries;
            }
            /// <summary>
            /// With -Force an existing folder is no error, and missing parent folders are created.
            /// </summary>
            public Task CreateDirectoryAsync(string path) => this.RunAsync("param($path) New-Item -ItemType Directory -Force -Path $path | Out-Null", path);
            /// <summary>
            /// A missing folder is skipped rather than reported.
            /// </summary>
            public Task DeleteDirectoryAsync(string path) => this.RunAsync("param($path) if (Test-Path -LiteralPath $path -PathType Container) { Remove-Item -LiteralPath $path -Recurse -Force }", path);
            /// <summary>
            /// Single expects exactly one output; it can be cast to bool because InvokeAsync
            /// returns BaseObject.
            /// </summary>
            public async Task<bool> FileExistsAsync(string path) => (bool)(await this.RunAsync("param($path) Test-Path -LiteralPath $path -PathType Leaf", path).ConfigureAwait(false)).Single();
            public async Task<byte[]> ReadFileBytesAsync(string path) => Convert.FromBase64String((string)(await this.RunAsync("param($path) [Convert]::ToBase64String([IO.File]::ReadAllBytes($path))", path).ConfigureAwait(false)).Single());
            public async Task WriteFileAsync(string path, Stream contents)
            {
                using var buffer = new MemoryStream();
                // The stream is buffered in full before sending, and WriteAllBytes replaces any
                // existing file.
                await contents.CopyToAsync(buffer).ConfigureAwait(false);
                await client.InvokeAsync("param($path, $data) [IO.File]::WriteAllBytes($path, [Convert]::FromBase64String($data))", new Dictionary<string, object> { ["path"] = path, ["data"] = Convert.ToBase64String(buffer.ToArray()) }, default).ConfigureAwait(false);
            }
            /// <summary>
            /// Unlike the folder delete, a missing file raises an error record, which InvokeAsync
            /// turns into an exception.
            /// </summary>
            public Task DeleteFileAsync(string path) => this.RunAsync("param($path) Remove-Item -LiteralPath $path -Force", path);

            /// <summary>
            /// No cancellation token is passed on, so these operations cannot be cancelled.
            /// </summary>
            private Task<IReadOnlyList<object>> RunAsync(string script, string path) => client.InvokeAsync(script, new Dictionary<string, object> { ["path"] = path }, default);
        }
    }
}
