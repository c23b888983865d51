using Privobex.BuildMaster.Builds;
using Privobex.Extensibility.Git;

namespace Privobex.BuildMaster.Data.Tables
{
    partial class Builds_Extended
    {
        private BuildConfiguration configuration;

        /// <summary>The settings parsed from <see cref="BuildConfiguration_Xml"/>; new defaults when none are stored.</summary>
        public BuildConfiguration BuildConfiguration
        {
            get => this.configuration ??= BuildConfiguration.TryCreate(this.BuildConfiguration_Xml) ?? new();
            set => this.configuration = value;
        }

        /// <summary>The build's commit; null for a build made from no commit.</summary>
        public GitObjectId? GitCommit => this.GitCommit_Hash is { Length: > 0 } hash ? new GitObjectId(hash) : null;
    }
}
