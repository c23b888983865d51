using System;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Builds
{
    /// <summary>
    /// A build's settings beside its columns, stored as persisted-object XML in the build's BuildConfiguration_Xml:
    /// what was last learnt of its packages and dependencies, its Git pull request, and which onboarding steps it passed.
    /// </summary>
    public sealed class BuildConfiguration
    {
        /// <summary>The project (and version) that the build's dependencies are recorded under.</summary>
        [Persistent] public string PGProject { get; set; }
        [Persistent] public string PGVersion { get; set; }
        /// <summary>When the dependencies were last scanned; null when never.</summary>
        [Persistent] public DateTime? PGLastScan { get; set; }
        [Persistent] public int PGLastCount { get; set; }
        [Persistent] public int PGLastUnstable { get; set; }
        [Persistent] public string GitLastPullReqId { get; set; }
        [Persistent] public bool ArtifactsInspected { get; set; }
        [Persistent] public bool SkippedAddConfig { get; set; }
        [Persistent] public bool SkippedAddServer { get; set; }

        public static BuildConfiguration TryCreate(string xml) =>
            !string.IsNullOrWhiteSpace(xml) && Persistence.TryDeserializeFromPersistedObjectXml<BuildConfiguration>(xml, out var config) ? config : null;
    }
}
