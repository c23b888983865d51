using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.Security;

namespace Privobex.BuildMaster.DataModels
{
    partial class BuildModel
    {
        private List<BuildArtifacts_Extended> artifacts;
        private List<BuildPackages> packages;
        private List<BuildContainers> containers;

        /// <summary>The artifacts of the build.</summary>
        public List<BuildArtifacts_Extended> BuildArtifacts => this.artifacts ??= this.Build == null ? []
            : this.db.Artifacts_GetArtifacts(this.Build.Application_Id, this.Build.Release_Number, this.Build.Build_Number).Where(a => a.Build_Id == this.BuildId).ToList();
        /// <summary>The packages attached to the build.</summary>
        public List<BuildPackages> Packages => this.packages ??= this.db.Packages_GetPackages(this.BuildId);
        /// <summary>The container images attached to the build.</summary>
        public List<BuildContainers> Containers => this.containers ??= this.Build == null ? []
            : this.db.Containers_GetContainers(this.Build.Application_Id).Where(c => c.Build_Id == this.BuildId).ToList();

        /// <summary>Whether the current user may change the build.</summary>
        public bool CanManage() => this.Build != null && UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Builds_ManageBuild, new ApplicationId(this.Build.Application_Id));

        /// <summary>The stage's deployment windows, and whether one of them is open now (local time); eligible when the stage has none.</summary>
        public DeploymentWindowStatus GetDeploymentWindowStatus(PipelineStage stage)
        {
            var windows = stage?.Gate?.DeploymentWindows ?? [];
            return new DeploymentWindowStatus(windows.Count == 0 || windows.Any(w => IsOpen(w, DateTime.Now)), windows);
        }
    }

    public sealed class DeploymentWindowStatus(bool isEligible, IReadOnlyList<DeploymentWindow> windows)
    {
        public bool IsEligible { get; } = isEligible;
        public IReadOnlyList<DeploymentWindow> Windows { get; } = windows;
    }
}
