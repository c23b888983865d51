/*
 * Runs programs, scripts and file operations on a Windows server over one PowerShell remoting
 * runspace. ConnectAsync opens the runspace and waits until it is usable. Every later operation
 * then goes through InvokeAsync, including the nested process class and the file operations in the
 * class's other part. InvokeAsync holds runspaceLock, so only one pipeline runs in the runspace at
 * a time. PowerShellRemoteProcess wraps a remote System.Diagnostics.Process in a script that
 * streams its output back and ends with a marker line carrying the exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility.Agents;

namespace Privobex.Agents.PowerShell
{
    /// <summary>
    /// A Windows server reached through PowerShell remoting (WSMan): one remote runspace, in which processes run and
    /// files are read and written by PowerShell scripts.
    /// </summary>
    public sealed partial class PowerShellAgentClient : IRemoteProcessExecuter, IDisposable
    {
        private readonly PowerShellConnectionInfo connectionInfo;
        private readonly Runspace runspace;
        /// <summary>
        /// Held by InvokeAsync around each script, because the runspace runs one pipeline at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim runspaceLock = new(1, 1);
        /// <summary>
        /// Filled by the first GetEnvironmentInfoAsync and returned by later calls.
        /// </summary>
        private AgentEnvironmentInfo environmentInfo;

        private PowerShellAgentClient(PowerShellConnectionInfo connectionInfo, Runspace runspace)
        {
            this.connectionInfo = connectionInfo;
            this.runspace = runspace;
        }

        /// <summary>The folder on the server for the agent's files; the server's own temporary folder when none is configured.</summary>
        public string TempPath => string.IsNullOrEmpty(this.connectionInfo.TempPath) ? @"C:\Windows\Temp\BuildMaster" : this.connectionInfo.TempPath;

        /// <summary>Opens a runspace on the server; throws when the server cannot be reached or refuses the credentials.</summary>
        public static async Task<PowerShellAgentClient> ConnectAsync(PowerShellConnectionInfo connectionInfo)
        {
            ArgumentNullException.ThrowIfNull(connectionInfo);
            var wsman = connectionInfo.WSManConnectionInfo;
            // TotalMilliseconds can exceed the int range; a 30-day timeout (about 2.6 billion ms)
            // is clamped to int.MaxValue. The same limit applies to each operation.
            wsman.OpenTimeout = (int)Math.Min(int.MaxValue, connectionInfo.Timeout.TotalMilliseconds);
            wsman.OperationTimeout = wsman.OpenTimeout;

            var runspace = RunspaceFactory.CreateRunspace(wsman);
            try
            {
                // OpenAsync only starts opening; WaitForOpenAsync polls the state until the
                // outcome is known.
                runspace.OpenAsync();
                await WaitForOpenAsync(runspace).ConfigureAwait(false);
                return new PowerShellAgentClient(connectionInfo, runspace);
            }
            catch
            {
                // The runspace belongs to no client yet, so a failed open disposes it before the
                // exception goes on.
                runspace.Dispose();
                throw;
            }
        }

        public async Task<AgentEnvironmentInfo> GetEnvironmentInfoAsync()
        {
            if (this.environmentInfo != null)
                return this.environmentInfo;

            // The script outputs two objects, the OS caption and the platform. The platform is
            // compared as text: "Unix" maps to Linux, and anything else, even a missing line, maps
            // to Windows.
            var result = await this.InvokeAsync("(Get-CimInstance Win32_OperatingSystem).Caption; [Environment]::OSVersion.Platform", null, default).ConfigureAwait(false);
            var lines = result.Select(o => o?.ToString()).ToList();
            return this.environmentInfo = new AgentEnvironmentInfo
            {
                OperatingSystem = lines.FirstOrDefault(),
                Platform = lines.Skip(1).FirstOrDefault() == "Unix" ? PrivobexAgentPlatform.Linux : PrivobexAgentPlatform.Windows,
                TempPath = this.TempPath
            };
        }

        public IRemoteProcess CreateProcess(RemoteProcessStartInfo startInfo)
        {
            ArgumentNullException.ThrowIfNull(startInfo);
            return new PowerShellRemoteProcess(this, startInfo);
        }

        public async Task<string> GetEnvironmentVariableValueAsync(string name)
        {
            ArgumentException.ThrowIfNullOrEmpty(name);
            // The name is sent as a script parameter, not pasted into the script text. An unset
            // variable gives null.
            var result = await this.InvokeAsync("param($name) [Environment]::GetEnvironmentVariable($name)", new Dictionary<string, object> { ["name"] = name }, default).ConfigureAwait(false);
            return result.FirstOrDefault()?.ToString();
        }

        public void Dispose()
        {
            this.runspace.Dispose();
            this.runspaceLock.Dispose();
        }

        /// <summary>Runs a script in the runspace, one at a time, and returns its output; an error record fails it.</summary>
        internal async Task<IReadOnlyList<object>> InvokeAsync(string script, IDictionary<string, object> parameters, CancellationToken cancellationToken, Action<string> output = null, Action<string> error = null)
        {
            // The wait comes before try, so a cancelled wait throws without releasing a slot it
            // never took.
            await this.runspaceLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                using var ps = System.Management.Automation.PowerShell.Create();
                ps.Runspace = this.runspace;
                ps.AddScript(script);
                // A null dictionary adds no parameters.
                foreach (var p in parameters ?? new Dictionary<string, object>())
                    ps.AddParameter(p.Key, p.Value);

                var results = new PSDataCollection<PSObject>();
                if (output != null)
                    results.DataAdded += (s, e) => output(results[e.Index]?.ToString());
                if (error != null)
                    ps.Streams.Error.DataAdded += (s, e) => error(ps.Streams.Error[e.Index].ToString());

                // Cancelling asks the remote pipeline to stop, which ends the await below; the
                // lock is still released in finally.
                using var registration = cancellationToken.Register(() => ps.BeginStop(null, null));
                await Task.Factory.FromAsync(ps.BeginInvoke<PSObject, PSObject>(null, results), ps.EndInvoke).ConfigureAwait(false);
                // Errors fail the call only when no error callback is given. With a callback they
                // are only reported, which lets a process's stderr pass on without aborting the
                // call.
                if (error == null && ps.HadErrors && ps.Streams.Error.Count > 0)
                    throw ps.Streams.Error[0].Exception;

                // BaseObject unwraps each PSObject, so a script's bool or string comes back as a
                // CLR bool or string that callers can cast directly.
                return results.Select(r => r?.BaseObject).ToList();
            }
            finally
            {
                this.runspaceLock.Release();
            }
        }

        private static async Task WaitForOpenAsync(Runspace runspace)
        {
            // Polls every 100 ms while the runspace is still opening. Nothing here limits the wait
            // beyond the OpenTimeout set on the connection.
            while (runspace.RunspaceStateInfo.State is RunspaceState.BeforeOpen or RunspaceState.Opening)
                await Task.Delay(100).ConfigureAwait(false);

            // Any other end state, such as Broken, throws the runspace's own Reason, or else an
            // exception naming the state.
            if (runspace.RunspaceStateInfo.State != RunspaceState.Opened)
                throw runspace.RunspaceStateInfo.Reason ?? new InvalidOperationException($"The remote runspace is {runspace.RunspaceStateInfo.State}.");
        }

        /// <summary>A program run by PowerShell on the server; its output and error lines are raised as they arrive.</summary>
        private sealed class PowerShellRemoteProcess(PowerShellAgentClient client, RemoteProcessStartInfo startInfo) : IRemoteProcess
        {
            /// <summary>
            /// Fed by the StartAsync token and cancelled by Dispose; either way the remote pipeline
            /// is stopped.
            /// </summary>
            private readonly CancellationTokenSource cancellation = new();
            /// <summary>
            /// The InvokeAsync task; null until StartAsync, and a second start is refused once it
            /// is set.
            /// </summary>
            private Task<IReadOnlyList<object>> running;

            public event EventHandler<ProcessDataReceivedEventArgs> OutputDataReceived;
            public event EventHandler<ProcessDataReceivedEventArgs> ErrorDataReceived;

            public int? ExitCode { get; private set; }

            public Task StartAsync(CancellationToken cancellationToken = default)
            {
                if (this.running != null)
                    throw new InvalidOperationException("The process has already been started.");

                cancellationToken.Register(this.cancellation.Cancel);
                // The script streams stdout line by line as output, while stderr is read in the
                // background so neither pipe blocks. After exit, each non-empty stderr line
                // becomes an error record, so ErrorDataReceived fires only once the program has
                // ended. A last line of NUL, "exit:" and the code carries the exit code.
                this.running = client.InvokeAsync(
                    "param($file, $arguments, $directory) $psi = New-Object System.Diagnostics.ProcessStartInfo $file, $arguments; if ($directory) { $psi.WorkingDirectory = $directory }; $psi.UseShellExecute = $false; $psi.RedirectStandardOutput = $true; $psi.RedirectStandardError = $true; " +
                    "$p = [System.Diagnostics.Process]::Start($psi); $err = $p.StandardError.ReadToEndAsync(); while (($line = $p.StandardOutput.ReadLine()) -ne $null) { Write-Output $line }; $p.WaitForExit(); " +
                    "foreach ($l in ($err.Result -split \"`r?`n\")) { if ($l) { Write-Error $l } }; \"`0exit:\" + $p.ExitCode",
                    new Dictionary<string, object> { ["file"] = startInfo.FileName, ["arguments"] = startInfo.Arguments ?? string.Empty, ["directory"] = startInfo.WorkingDirectory },
                    this.cancellation.Token,
                    line =>
                    {
                        // Drops the exit-code marker, so listeners see only the program's own
                        // lines.
                        if (line != null && !line.StartsWith("\0exit:", StringComparison.Ordinal))
                            this.OutputDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs(line));
                    },
                    line => this.ErrorDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs(line)));
                // The script keeps running in the background; its end and the exit code come
                // through WaitAsync.
                return Task.CompletedTask;
            }
            public async Task WaitAsync(CancellationToken cancellationToken = default)
            {
                // The caller's token here only stops waiting; it does not stop the remote program.
                var results = await (this.running ?? throw new InvalidOperationException("The process has not been started.")).WaitAsync(cancellationToken).ConfigureAwait(false);
                var exit = results.Select(r => r?.ToString()).LastOrDefault(r => r != null && r.StartsWith("\0exit:", StringComparison.Ordinal));
                // The last marker line is used, so "\0exit:3" gives ExitCode 3. With no marker,
                // ExitCode stays null.
                this.ExitCode = exit != null ? int.Parse(exit["\0exit:".Length..]) : null;
            }

            public void Dispose() => this.cancellation.Cancel();
        }
    }
}
