/*
 * Keeps a copy of the agent program on a server that is reached only through file and process
 * operations, and runs that program once per command. EnsureAgentBinariesAsync compares a digest
 * file in the agent folder with the expected digest, replaces the whole folder when they differ,
 * and then syncs the extension packages by name, size and time. HostedAgentProcess turns a method
 * call or job into a command. ExecuteAsync writes that command to a .in file, runs the program
 * with the file paths and reads the reply from a .out file, feeding output lines that start with
 * data: to the pending command. The executable is run from AgentPath, so the binaries must be in
 * place before any command runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Agents.Commands.Product;
using Privobex.Agents.Connections;
using Privobex.IO;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// The agent program on a server that is reached without the Privobex agent (over SSH or PowerShell): its files are
    /// kept up to date in the server's temp folder through the connection's file operations, and each method call or job
    /// runs it once through the connection's processes, with the command and its response passed in files.
    /// </summary>
    public sealed class ScriptableRemoteAgentHost : IDisposable
    {
        /// <summary>
        /// Holds the content digest of the uploaded package; when this file is missing or holds
        /// another value, the whole agent folder is replaced.
        /// </summary>
        private const string DigestFileName = ".digest";

        private readonly string agentExecutableName;
        private readonly string contentDigest;
        private readonly IFileOperationsExecuter fileOps;
        private readonly IRemoteProcessExecuter processExecuter;
        /// <summary>
        /// Cancelled by Dispose; every RunAsync links its token to this one, so disposing the host
        /// cancels the processes it is waiting on.
        /// </summary>
        private readonly CancellationTokenSource disposed = new();

        public ScriptableRemoteAgentHost(string tempPath, string agentExecutableName, string contentDigest, IFileOperationsExecuter fileOps, IRemoteProcessExecuter processExecuter)
        {
            this.fileOps = fileOps ?? throw new ArgumentNullException(nameof(fileOps));
            this.processExecuter = processExecuter ?? throw new ArgumentNullException(nameof(processExecuter));
            this.agentExecutableName = agentExecutableName;
            this.contentDigest = contentDigest;
            // Paths are joined with the connection's separator, not the local one, since the
            // server may use either style.
            this.AgentPath = PathEx.Combine(fileOps.DirectorySeparator, tempPath, "Agent");
        }

        /// <summary>The folder of the agent program on the server.</summary>
        public string AgentPath { get; }
        private string ExtensionsPath => PathEx.Combine(this.fileOps.DirectorySeparator, this.AgentPath, "Extensions");

        /// <summary>
        /// Uploads the agent program when the server's copy is not the one of <see cref="AgentUpdatePackage.ContentDigest"/>
        /// (calling <paramref name="updateStarted"/> first), then brings the extensions in line with <paramref name="extensions"/>:
        /// those missing or with another size or time are uploaded from <paramref name="openExtension"/>, others deleted.
        /// </summary>
        public async Task EnsureAgentBinariesAsync(Func<AgentUpdatePackage> getPackage, IEnumerable<AgentExtensionInfo> extensions, Func<string, Stream> openExtension, Func<Task> updateStarted = null)
        {
            var digestPath = PathEx.Combine(this.fileOps.DirectorySeparator, this.AgentPath, DigestFileName);
            // The text is trimmed so that a trailing newline does not count as a different digest;
            // a missing file gives null, which differs from any non-null expected digest and
            // forces an upload.
            var remoteDigest = await this.fileOps.FileExistsAsync(digestPath).ConfigureAwait(false)
                ? Encoding.UTF8.GetString(await this.fileOps.ReadFileBytesAsync(digestPath).ConfigureAwait(false)).Trim()
                : null;

            // Tracks whether updateStarted has been called, so it runs at most once whether the
            // program, the extensions or both are uploaded.
            bool updating = false;
            if (remoteDigest != this.contentDigest)
            {
                updating = true;
                if (updateStarted != null)
                    await updateStarted().ConfigureAwait(false);

                using var package = getPackage();
                // The old folder is deleted as a whole, so files dropped from the package do not
                // linger; this also empties Extensions, so every extension is uploaded again
                // below.
                await this.fileOps.DeleteDirectoryAsync(this.AgentPath).ConfigureAwait(false);
                foreach (var file in package.Files)
                {
                    // Package entry names use '/', which is turned into the server's separator,
                    // e.g. lib/a.dll becomes lib\a.dll on Windows.
                    var path = PathEx.Combine(this.fileOps.DirectorySeparator, this.AgentPath, file.Name.Replace('/', this.fileOps.DirectorySeparator));
                    await this.fileOps.CreateDirectoryAsync(PathEx.GetDirectoryName(path)).ConfigureAwait(false);
                    using var contents = file.Open();
                    await this.fileOps.WriteFileAsync(path, contents).ConfigureAwait(false);
                }

                // On Linux the uploaded executable needs the execute bit before it can be started.
                if (this.fileOps is ILinuxFileOperationsExecuter)
                    await this.RunAsync("chmod", "+x " + Quote(this.ExecutablePath), null, default).ConfigureAwait(false);

                // Written last, so a failure during the upload leaves the old digest or none, and
                // the next call uploads again.
                await this.fileOps.WriteFileAsync(digestPath, new MemoryStream(Encoding.UTF8.GetBytes(package.ContentDigest))).ConfigureAwait(false);
            }

            await this.fileOps.CreateDirectoryAsync(this.ExtensionsPath).ConfigureAwait(false);
            // Only files are kept, keyed case-insensitively by name without extension, so
            // Foo.upack matches an extension named foo; two files with the same name and different
            // extensions make ToDictionary throw.
            var remote = (await this.fileOps.GetFileSystemInfosAsync(this.ExtensionsPath).ConfigureAwait(false)).OfType<SlimFileInfo>()
                .ToDictionary(f => Path.GetFileNameWithoutExtension(f.Name), StringComparer.OrdinalIgnoreCase);
            // Materialised once because it is enumerated twice, here and in the deletion below.
            var local = extensions.ToList();
            foreach (var extension in local)
            {
                // An extension is current when the server has a file of that name with the same
                // size and a write time no older than the local one. For example, sizes 1000 and
                // 1000 with server 10:05 and local 10:00 skip the upload, while a local time of
                // 10:10 uploads it.
                if (remote.TryGetValue(extension.Name, out var file) && file.Size == extension.Size && file.LastWriteTimeUtc >= extension.ModifiedTime)
                    continue;

                if (!updating && updateStarted != null)
                {
                    updating = true;
                    await updateStarted().ConfigureAwait(false);
                }

                using var contents = openExtension(extension.Name);
                // Always written with the .upack extension, whatever the server's matching file
                // was called.
                await this.fileOps.WriteFileAsync(PathEx.Combine(this.fileOps.DirectorySeparator, this.ExtensionsPath, extension.Name + ".upack"), contents).ConfigureAwait(false);
            }
            // Server files whose name matches none of the given extensions are deleted by full
            // path, so the folder mirrors the list.
            foreach (var name in remote.Keys.Except(local.Select(e => e.Name), StringComparer.OrdinalIgnoreCase))
                await this.fileOps.DeleteFileAsync(remote[name].FullName).ConfigureAwait(false);
        }

        /// <summary>The agent program as a method and job executer.</summary>
        public Task<HostedAgentProcess> GetHostProcessAsync() => Task.FromResult(new HostedAgentProcess(this));

        public void Dispose() => this.disposed.Cancel();

        private string ExecutablePath => PathEx.Combine(this.fileOps.DirectorySeparator, this.AgentPath, this.agentExecutableName);

        /// <summary>
        /// Single-quotes a value for a POSIX shell; each ' becomes '\'' (close, escaped quote,
        /// reopen), so it's becomes 'it'\''s'.
        /// </summary>
        private static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";

        private async Task<int?> RunAsync(string fileName, string arguments, Action<string> output, CancellationToken cancellationToken)
        {
            // The run stops on either the caller's token or the host's disposal.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.disposed.Token);
            using var process = this.processExecuter.CreateProcess(new RemoteProcessStartInfo { FileName = fileName, Arguments = arguments });
            // Only standard output is read; error output has no handler.
            if (output != null)
                process.OutputDataReceived += (_, e) => output(e.Data);
            await process.StartAsync(cts.Token).ConfigureAwait(false);
            await process.WaitAsync(cts.Token).ConfigureAwait(false);
            // Null when the process reports no exit code; ExecuteAsync treats null like any
            // non-zero code.
            return process.ExitCode;
        }

        /// <summary>Runs one command of the agent program: the request and response go through files in the agent's folder.</summary>
        private async Task<object> ExecuteAsync(AgentCommand command, int messageTypeCode, CancellationToken cancellationToken)
        {
            // A fresh PendingCommands for each call, since each run of the program carries just
            // this one command.
            var pending = new PendingCommands();
            var (request, response) = pending.Begin(command, cancellationToken);
            // Named by the command id in N format (32 hex digits), so concurrent commands use
            // distinct files; a null Id makes .Value throw.
            var name = PathEx.Combine(this.fileOps.DirectorySeparator, this.AgentPath, "cmd-" + command.Id!.Value.ToString("N"));
            var framed = new MemoryStream();
            // The .in file holds the message type code followed by the serialized request.
            framed.WriteInt32(messageTypeCode);
            request.CopyTo(framed);
            // Rewound so that the whole framed message is uploaded.
            framed.Position = 0;
            await this.fileOps.WriteFileAsync(name + ".in", framed).ConfigureAwait(false);
            try
            {
                // A '/' separator is taken as a POSIX shell and uses Quote; otherwise the paths go
                // in double quotes.
                var arguments = this.fileOps.DirectorySeparator == '/' ? $"--run-command {Quote(name + ".in")} {Quote(name + ".out")}" : $"--run-command \"{name}.in\" \"{name}.out\"";
                var exitCode = await this.RunAsync(this.ExecutablePath, arguments, line =>
                {
                    // Lines starting with data: carry base64 command data while the program runs;
                    // everything after the five-character prefix is decoded, and other lines are
                    // ignored.
                    if (line != null && line.StartsWith("data:", StringComparison.Ordinal))
                        pending.HandleCommandData(new MemoryStream(Convert.FromBase64String(line[5..])));
                }, cancellationToken).ConfigureAwait(false);
                // Throws before .out is read, but the finally block still removes the files.
                if (exitCode != 0)
                    throw new InvalidOperationException($"The agent program on the server exited with code {exitCode}.");

                // Handing the .out contents to pending is what completes the response task awaited
                // next.
                pending.HandleResponse(new MemoryStream(await this.fileOps.ReadFileBytesAsync(name + ".out").ConfigureAwait(false)));
                return await response.ConfigureAwait(false);
            }
            finally
            {
                // Both files are removed whether or not the call succeeded; existence is checked
                // because .out may be missing when the program failed.
                foreach (var file in new[] { name + ".in", name + ".out" })
                {
                    if (await this.fileOps.FileExistsAsync(file).ConfigureAwait(false))
                        await this.fileOps.DeleteFileAsync(file).ConfigureAwait(false);
                }
            }
        }

        /// <summary>The agent program on the server, run once for each method call or job.</summary>
        public sealed class HostedAgentProcess : IRemoteMethodExecuter, IRemoteJobExecuter
        {
            private readonly ScriptableRemoteAgentHost host;

            internal HostedAgentProcess(ScriptableRemoteAgentHost host) => this.host = host;

            /// <summary>
            /// Method calls get no cancellation token, so only disposing the host stops them.
            /// </summary>
            public Task<object> InvokeMethodAsync(MethodBase method, object instance, object[] parameters) =>
                this.host.ExecuteAsync(InvokeMethodCommand.Create(method, instance, parameters), MessageTypeCodes.InvokeMethod, default);

            public Task<object> ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken = default)
            {
                var command = new ExecuteJobCommand { Job = job };
                command.ProcessData = command.OnData;
                // Unlike method calls, jobs pass the caller's token, so a job run can be cancelled
                // on its own.
                return this.host.ExecuteAsync(command, MessageTypeCodes.JobMessage, cancellationToken);
            }
        }
    }
}
