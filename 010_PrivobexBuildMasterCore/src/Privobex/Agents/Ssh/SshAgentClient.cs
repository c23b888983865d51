/*
 * Runs commands and moves files on a server over SSH. ConnectAsync opens the SshClient used for
 * every command. GetSftpClientAsync opens a separate SftpClient on first use with the same
 * settings, guarded by sftpLock. RunAsync runs a command to the end and returns its collected
 * output, while SshRemoteProcess raises stdout and stderr lines as events while the command runs.
 * Paths and names put into command lines are quoted for the POSIX shell with QuoteArgument.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility.Agents;
using Renci.SshNet;

namespace Privobex.Agents.Ssh
{
    /// <summary>
    /// A server reached over SSH: processes run as commands of the login shell, and files move over SFTP.
    /// </summary>
    public sealed partial class SshAgentClient : IRemoteProcessExecuter, IDisposable
    {
        private readonly SshClient ssh;
        /// <summary>
        /// Guards only the first creation of sftp in GetSftpClientAsync.
        /// </summary>
        private readonly SemaphoreSlim sftpLock = new(1, 1);
        /// <summary>
        /// Null until the first GetSftpClientAsync, and set only once connected.
        /// </summary>
        private SftpClient sftp;
        private AgentEnvironmentInfo environmentInfo;

        private SshAgentClient(SshConnectionInfo connectionInfo, SshClient ssh)
        {
            this.ConnectionInfo = connectionInfo;
            this.ssh = ssh;
        }

        public SshConnectionInfo ConnectionInfo { get; }
        /// <summary>The folder on the server for the agent's files.</summary>
        public string TempPath => this.ConnectionInfo.TempPath;

        public static async Task<SshAgentClient> ConnectAsync(SshConnectionInfo connectionInfo, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(connectionInfo);
            // The SSH.NET settings are rebuilt from the same SshConnectionInfo here and again for
            // SFTP.
            var ssh = new SshClient(CreateConnectionInfo(connectionInfo));
            try
            {
                await ssh.ConnectAsync(cancellationToken).ConfigureAwait(false);
                return new SshAgentClient(connectionInfo, ssh);
            }
            catch
            {
                // On a failed connect the client is disposed before the exception goes on.
                ssh.Dispose();
                throw;
            }
        }

        /// <summary>The server's operating system (from os-release, or uname where it has none), platform and the agent's folder.</summary>
        public async Task<AgentEnvironmentInfo> GetEnvironmentInfoAsync()
        {
            if (this.environmentInfo != null)
                return this.environmentInfo;

            // Exit code 0 means a shell ran uname; any other code leads to the Windows branch.
            var uname = await this.RunAsync("uname -sr", default).ConfigureAwait(false);
            string operatingSystem;
            PrivobexAgentPlatform platform;
            if (uname.ExitCode == 0)
            {
                platform = PrivobexAgentPlatform.Linux;
                var release = await this.RunAsync(". /etc/os-release 2>/dev/null && echo \"$PRETTY_NAME\"", default).ConfigureAwait(false);
                // Prefers PRETTY_NAME from os-release. When that file is missing or the value is
                // blank, it falls back to uname's "kernel-name release" text.
                operatingSystem = release.ExitCode == 0 && !string.IsNullOrWhiteSpace(release.Output) ? release.Output.Trim() : uname.Output.Trim();
            }
            else
            {
                // Windows' OpenSSH runs commands with cmd.exe, where uname is not found
                platform = PrivobexAgentPlatform.Windows;
                operatingSystem = (await this.RunAsync("ver", default).ConfigureAwait(false)).Output.Trim();
            }

            // Cached, so the probes run once per client.
            return this.environmentInfo = new AgentEnvironmentInfo { OperatingSystem = operatingSystem, Platform = platform, TempPath = this.TempPath };
        }

        public IRemoteProcess CreateProcess(RemoteProcessStartInfo startInfo)
        {
            ArgumentNullException.ThrowIfNull(startInfo);
            // For example, WorkingDirectory /srv/app, FileName run.sh and Arguments "-v x" give
            // "cd '/srv/app' && 'run.sh' -v x". Arguments are passed on as shell text without
            // quoting, so the caller's own quoting applies.
            return new SshRemoteProcess(this.ssh, (string.IsNullOrEmpty(startInfo.WorkingDirectory) ? string.Empty : "cd " + QuoteArgument(startInfo.WorkingDirectory) + " && ") + QuoteArgument(startInfo.FileName) + (string.IsNullOrEmpty(startInfo.Arguments) ? string.Empty : " " + startInfo.Arguments));
        }

        public async Task<string> GetEnvironmentVariableValueAsync(string name)
        {
            ArgumentException.ThrowIfNullOrEmpty(name);
            var result = await this.RunAsync("printenv " + QuoteArgument(name), default).ConfigureAwait(false);
            // printenv exits non-zero for an unset variable, which gives null; otherwise the
            // trailing newline is cut off.
            return result.ExitCode == 0 ? result.Output.TrimEnd('\n', '\r') : null;
        }

        public void Dispose()
        {
            // sftp may never have been opened.
            this.sftp?.Dispose();
            this.ssh.Dispose();
            this.sftpLock.Dispose();
        }

        /// <summary>The SFTP client of this connection, opened on first use.</summary>
        internal async Task<SftpClient> GetSftpClientAsync(CancellationToken cancellationToken)
        {
            // Fast path without the lock once connected.
            if (this.sftp != null)
                return this.sftp;

            await this.sftpLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Checked again under the lock, so concurrent first callers connect only one
                // client.
                if (this.sftp == null)
                {
                    var sftp = new SftpClient(CreateConnectionInfo(this.ConnectionInfo));
                    await sftp.ConnectAsync(cancellationToken).ConfigureAwait(false);
                    // Assigned only after the connect succeeds, so a failed connect leaves the
                    // field null and the next call tries again.
                    this.sftp = sftp;
                }

                return this.sftp;
            }
            finally
            {
                this.sftpLock.Release();
            }
        }

        /// <summary>Runs a command and returns its exit code and output.</summary>
        internal async Task<(int ExitCode, string Output, string Error)> RunAsync(string commandText, CancellationToken cancellationToken)
        {
            using var command = this.ssh.CreateCommand(commandText, Encoding.UTF8);
            await command.ExecuteAsync(cancellationToken).ConfigureAwait(false);
            // A null exit status becomes -1. Output and error are the full texts collected after
            // the command ended.
            return (command.ExitStatus ?? -1, command.Result, command.Error);
        }

        /// <summary>Quotes <paramref name="value"/> for the POSIX shell.</summary>
        internal static string QuoteArgument(string value) => "'" + value.Replace("'", "'\\''") + "'";

        private static ConnectionInfo CreateConnectionInfo(SshConnectionInfo info)
        {
            // With no credentials, the "none" method is used with the local user name.
            var method = info.Credentials?.CreateAuthenticationMethod() ?? new NoneAuthenticationMethod(Environment.UserName);
            // The connection timeout is a fixed 30 seconds.
            return new ConnectionInfo(info.HostName, info.Port, method.Username, method) { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>A command run on the server, its output and error lines raised as they arrive.</summary>
        private sealed class SshRemoteProcess(SshClient ssh, string commandText) : IRemoteProcess
        {
            /// <summary>
            /// Created by StartAsync and read by WaitAsync for the exit status.
            /// </summary>
            private SshCommand command;
            private Task running;

            public event EventHandler<ProcessDataReceivedEventArgs> OutputDataReceived;
            public event EventHandler<ProcessDataReceivedEventArgs> ErrorDataReceived;

            public int? ExitCode { get; private set; }

            public Task StartAsync(CancellationToken cancellationToken = default)
            {
                if (this.running != null)
                    throw new InvalidOperationException("The process has already been started.");

                this.command = ssh.CreateCommand(commandText, Encoding.UTF8);
                var executing = this.command.ExecuteAsync(cancellationToken);
                // stdout and stderr are read while the command runs, and each line is raised as
                // soon as it is complete.
                var output = ReadLinesAsync(this.command.OutputStream, line => this.OutputDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs(line)));
                var error = ReadLinesAsync(this.command.ExtendedOutputStream, line => this.ErrorDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs(line)));
                // Completes only when the command has ended and both streams are drained, so no
                // line is raised after WaitAsync returns.
                this.running = Task.WhenAll(executing, output, error);
                return Task.CompletedTask;
            }
            public async Task WaitAsync(CancellationToken cancellationToken = default)
            {
                var running = this.running ?? throw new InvalidOperationException("The process has not been started.");
                // The caller's token only stops waiting; the command keeps running.
                await running.WaitAsync(cancellationToken).ConfigureAwait(false);
                // ExitStatus may be null, which leaves ExitCode null.
                this.ExitCode = this.command.ExitStatus;
            }

            /// <summary>
            /// Disposing a process that was never started does nothing.
            /// </summary>
            public void Dispose() => this.command?.Dispose();

            private static async Task ReadLinesAsync(Stream stream, Action<string> line)
            {
                // leaveOpen is true because the command owns the stream. Byte-order detection is
                // off, so the text is always read as UTF-8.
                using var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, true);
                string text;
                while ((text = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                    line(text);
            }
        }
    }
}
