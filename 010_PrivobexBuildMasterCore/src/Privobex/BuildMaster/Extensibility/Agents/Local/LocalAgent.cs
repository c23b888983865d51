using System;
using System.ComponentModel;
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

        /// <summary>The services that act on this machine: its file operations (the Linux ones only on Linux) and jobs run in this process.</summary>
        protected override object GetAgentServiceInternal(Type service)
        {
            if (service == typeof(IFileOperationsExecuter) || (service == typeof(ILinuxFileOperationsExecuter) && OperatingSystem.IsLinux()))
                return new LocalFileOperationsExecuter();
            if (service == typeof(IRemoteJobExecuter))
                return new LocalJobExecuter();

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
    }
}
