using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Documentation;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Local
{
    /// <summary>The server that BuildMaster itself runs on; its services act directly on this machine.</summary>
    [DisplayName("Local")]
    public sealed class LocalAgent : BuildMasterAgent
    {
        /// <summary>A demonstration server: it is not scanned for the environment it runs in.</summary>
        [Persistent]
        public bool DemoMode { get; set; }

        public override RichDescription GetDescription() => new("Local server");

        /// <summary>The services that act on this machine: its file operations (the Linux ones only on Linux), its processes and jobs run in this process.</summary>
        protected override object GetAgentServiceInternal(Type service)
        {
            if (service == typeof(IFileOperationsExecuter) || (service == typeof(ILinuxFileOperationsExecuter) && OperatingSystem.IsLinux()))
                return new LocalFileOperationsExecuter();
            if (service == typeof(IRemoteJobExecuter))
                return new LocalJobExecuter();
            if (service == typeof(IRemoteProcessExecuter))
                return new LocalProcessExecuter();

            return null;
        }

        /// <summary>Runs jobs here, in the service's own process; what a job logs is raised by its MessageLogged at once.</summary>
        private sealed class LocalJobExecuter : IRemoteJobExecuter
        {
            public Task<object> ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken)
            {
                job.SetLogger(job.OnMessageLogged);
                return job.ExecuteAsync(cancellationToken);
            }
        }

        /// <summary>Starts processes on this machine.</summary>
        private sealed class LocalProcessExecuter : IRemoteProcessExecuter
        {
            public IRemoteProcess CreateProcess(RemoteProcessStartInfo startInfo) => new LocalProcess(startInfo);
            public Task<string> GetEnvironmentVariableValueAsync(string name) => Task.FromResult(Environment.GetEnvironmentVariable(name));
        }

        /// <summary>A process of this machine whose output lines are raised while it runs; disposing it stops it if it still runs.</summary>
        private sealed class LocalProcess : IRemoteProcess
        {
            private readonly Process process;

            public LocalProcess(RemoteProcessStartInfo startInfo)
            {
                this.process = new Process { StartInfo = new ProcessStartInfo(startInfo.FileName, startInfo.Arguments ?? string.Empty) { WorkingDirectory = startInfo.WorkingDirectory ?? string.Empty, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true } };
                this.process.OutputDataReceived += (s, e) => { if (e.Data != null) this.OutputDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs(e.Data)); };
                this.process.ErrorDataReceived += (s, e) => { if (e.Data != null) this.ErrorDataReceived?.Invoke(this, new ProcessDataReceivedEventArgs(e.Data)); };
            }

            public event EventHandler<ProcessDataReceivedEventArgs> OutputDataReceived;
            public event EventHandler<ProcessDataReceivedEventArgs> ErrorDataReceived;

            public int? ExitCode { get; private set; }

            public Task StartAsync(CancellationToken cancellationToken = default)
            {
                this.process.Start();
                this.process.BeginOutputReadLine();
                this.process.BeginErrorReadLine();
                return Task.CompletedTask;
            }
            public async Task WaitAsync(CancellationToken cancellationToken = default)
            {
                await this.process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                this.ExitCode = this.process.ExitCode;
            }

            public void Dispose()
            {
                try
                {
                    if (!this.process.HasExited)
                        this.process.Kill(true);
                }
                catch (InvalidOperationException)
                {
                    // never started, or already exited
                }

                this.process.Dispose();
            }
        }
    }
}
