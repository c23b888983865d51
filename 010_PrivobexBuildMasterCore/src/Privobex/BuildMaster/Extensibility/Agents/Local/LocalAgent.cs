using System;
using System.ComponentModel;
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

        /// <summary>The services that act on this machine: its file operations (the Linux ones only on Linux).</summary>
        protected override object GetAgentServiceInternal(Type service)
        {
            if (service == typeof(IFileOperationsExecuter) || (service == typeof(ILinuxFileOperationsExecuter) && OperatingSystem.IsLinux()))
                return new LocalFileOperationsExecuter();

            return null;
        }
    }
}
