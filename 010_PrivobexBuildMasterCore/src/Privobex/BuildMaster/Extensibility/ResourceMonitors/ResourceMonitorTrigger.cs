using Privobex.Documentation;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.ResourceMonitors
{
    /// <summary>
    /// The action of a resource monitor, stored as persisted XML in the monitor's Trigger_Configuration;
    /// only the properties of the chosen action are set.
    /// </summary>
    public sealed class ResourceMonitorTrigger
    {
        [Persistent]
        public TriggerAction TriggerAction { get; set; }
        /// <summary>Pipeline name filter (wildcards allowed) for <see cref="TriggerAction.DoBuildWithPipeline"/>.</summary>
        [Persistent]
        public string PipelineFilter { get; set; }
        [Persistent]
        public ReleaseMatching ReleaseMatching { get; set; }
        [Persistent]
        public string ReleaseMatchNumber { get; set; }
        [Persistent]
        public string ReleaseMatchPipeline { get; set; }
        /// <summary>A release number ending in *, for the release created when none matches; null to create none.</summary>
        [Persistent]
        public string NewReleaseNumberPattern { get; set; }
        [Persistent]
        public string NewReleasePipeline { get; set; }
        [Persistent]
        public string ScriptName { get; set; }
        [Persistent]
        public string ServerName { get; set; }
        /// <summary>The Docker repository connection that builds use; null for none.</summary>
        [Persistent]
        public string DockerRepository { get; set; }

        public RichDescription GetDescription() => this.TriggerAction switch
        {
            TriggerAction.DoBuildWithPipeline => new("Create build using pipeline ", new Hilite(this.PipelineFilter)),
            TriggerAction.DoBuildInRelease => this.ReleaseMatching switch
            {
                ReleaseMatching.ByNumber => new("Create build in releases numbered ", new Hilite(this.ReleaseMatchNumber)),
                ReleaseMatching.ByPipeline => new("Create build in releases using pipeline ", new Hilite(this.ReleaseMatchPipeline)),
                _ => new("Create build in releases associated with the branch")
            },
            TriggerAction.DoBuildWithScript => new("Create build with script ", new Hilite(this.ScriptName), " on ", new Hilite(this.ServerName)),
            TriggerAction.DoCustomScript => new("Execute script ", new Hilite(this.ScriptName), " on ", new Hilite(this.ServerName)),
            _ => new("Do nothing")
        };

        public override string ToString() => this.GetDescription().ToString();
    }
}
