using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Security;

namespace Privobex.BuildMaster.DataModels
{
    partial class ReleaseModel
    {
        private PipelineLoadResults pipelineLoadResults;

        /// <summary>The release's pipeline as read from its raft; one that doesn't exist for a release without one.</summary>
        public PipelineLoadResults PipelineLoadResults => this.pipelineLoadResults ??= this.Release == null ? null : PipelineCache.GetPipeline(this.Release.Application_Id, this.Release.Pipeline_Name);
        public Pipeline Pipeline => this.PipelineLoadResults?.Pipeline;
    }

    partial class BuildModel
    {
        private PipelineLoadResults pipelineLoadResults;

        public PipelineLoadResults PipelineLoadResults => this.pipelineLoadResults ??= this.Build == null ? null : PipelineCache.GetPipeline(this.Build.Application_Id, this.Build.Pipeline_Name);
        public Pipeline Pipeline => this.PipelineLoadResults?.Pipeline;

        /// <summary>Whether the current user may deploy the build to the stage: to the application, and to every environment the stage targets.</summary>
        public bool CanPerformDeploy(string stageName) => this.CanPerform(BuildMasterSecuredTask.Builds_DeployBuild, this.Pipeline?.TryGetStage(stageName));
        public bool CanPerformDeploy(PipelineStage stage) => this.CanPerform(BuildMasterSecuredTask.Builds_DeployBuild, stage);
        /// <summary>Whether the current user may promote the build to the stage without its approvals.</summary>
        public bool CanPerformForce(string stageName) => this.CanPerform(BuildMasterSecuredTask.Builds_ManageBuild, this.Pipeline?.TryGetStage(stageName));
        public bool CanPerformForce(PipelineStage stage) => this.CanPerform(BuildMasterSecuredTask.Builds_ManageBuild, stage);

        private bool CanPerform(BuildMasterSecuredTask task, PipelineStage stage)
        {
            if (this.Build == null || stage == null)
                return false;

            var user = UserContext.Current;
            var environments = stage.Targets.Select(t => t.EnvironmentName).Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (environments.Count == 0)
                return user.CanPerformTask(task, applicationId: this.Build.Application_Id);

            var ids = this.db.Environments_GetEnvironments().ToDictionary(e => e.Environment_Name, e => e.Environment_Id, StringComparer.OrdinalIgnoreCase);
            return environments.All(name => user.CanPerformTask(task, applicationId: this.Build.Application_Id, environmentId: ids.TryGetValue(name, out var id) ? id : null));
        }
    }

    partial class ApplicationModel
    {
        private List<RaftItemLoadResults> allRaftItems;

        /// <summary>Every raft item of the application (not the global ones).</summary>
        public List<RaftItemLoadResults> AllRaftItems
        {
            get
            {
                if (this.allRaftItems == null)
                {
                    using var source = new RaftItemSource(false);
                    this.allRaftItems = source.GetItems(this.ApplicationId).ToList();
                }
                return this.allRaftItems;
            }
        }
    }
}

namespace Privobex.BuildMaster.DataModels
{
    partial class BuildModel
    {
        /// <summary>
        /// Runs the build's pipeline's listeners for the event (see <see cref="Pipeline.HandleEventAsync"/>); nothing when the pipeline can't be loaded.
        /// A rejected build has no deployment whose execution runs the OtterScript listeners: a build-completion execution runs them.
        /// </summary>
        public static async System.Threading.Tasks.Task HandleBuildCompletionAsync(Data.Tables.Builds_Extended build, DB.Context db, Pipelines.Events.PipelineEvent pipelineEvent)
        {
            if (build?.Pipeline_Name == null)
                return;
            var pipeline = (await Pipeline.LoadFromRaftAsync(RaftItemId.TryParse(global::Privobex.Extensibility.RaftRepositories.RaftItemType.Pipeline, build.Application_Id, build.Pipeline_Name)).ConfigureAwait(false))?.Pipeline;
            if (pipeline != null)
                await pipeline.HandleEventAsync(build, pipelineEvent, db).ConfigureAwait(false);
            if (pipelineEvent == Pipelines.Events.PipelineEvent.PipelineRejected && pipeline?.EventListeners.Any(l => l.Event == pipelineEvent && l is Pipelines.Events.RunStatementEventListener) == true)
                await (db ?? DB.Context.Default).Builds_CreateBuildCompletionExecutionAsync(build.Build_Id, Data.Domains.BuildStatus.Rejected).ConfigureAwait(false);
        }
    }
}
