using System;
using System.ComponentModel;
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

        /// <summary>
        /// The services that act on this machine (file operations, processes…) are the local executers of
        /// the agent library (Privobex.Agents), which does not hold them yet; until it does, no service is found.
        /// </summary>
        protected override object GetAgentServiceInternal(Type service) => null;
    }
}
