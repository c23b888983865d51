using System;
using Privobex.Diagnostics;
using Privobex.Extensibility.ResourceMonitors;
using Privobex.Extensibility.SecureResources;

namespace Privobex.BuildMaster.Extensibility.ResourceMonitors
{
    /// <summary>
    /// What a stored monitor runs with: its resource, credentials looked up in its application (and the
    /// resource's environment), and a log.
    /// </summary>
    public sealed class BuildMasterResourceMonitorContext : IResourceMonitorContext
    {
        private readonly ILogSink log;

        public BuildMasterResourceMonitorContext(ILogSink log, ResourceMonitorModel model)
        {
            this.log = log;
            this.Model = model ?? throw new ArgumentNullException(nameof(model));
        }

        public ResourceMonitorModel Model { get; }
        public SecureResource Resource => this.Model.Resource;
        public int? ApplicationId => this.Model.MonitorInfo.Application_Id;
        public int? EnvironmentId => this.Model.ResourceInfo?.Environment_Id;

        public void Log(IMessage message) => this.log?.Log(message);
    }
}
