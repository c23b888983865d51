using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.DataModels
{
    /// <summary>A build and what its pages show about it, each part read from the database when first used.</summary>
    public sealed partial class BuildModel
    {
        private readonly DB.Context db;
        private readonly Lazy<Builds_Extended> build;
        private readonly Lazy<ReleaseModel> releaseModel;
        private readonly Lazy<List<BuildPromotions_Extended>> promotions;
        private readonly Lazy<List<BuildVariables>> variables;
        private readonly Lazy<List<PipelineStageTargetExecutions_Extended>> targetExecutions;
        private readonly Lazy<List<BuildPromotionsScheduled_Extended>> scheduled;

        public BuildModel(int buildId, DB.Context db = null) : this(buildId, null, db)
        {
        }
        public BuildModel(Builds_Extended build, DB.Context db = null) : this(build.Build_Id, build, db)
        {
        }

        private BuildModel(int buildId, Builds_Extended row, DB.Context db)
        {
            this.BuildId = buildId;
            this.db = db ?? DB.Context.Default;
            this.build = row != null ? new(row) : new(() => this.db.Builds_GetBuildById(buildId));
            this.releaseModel = new(() => this.Build?.Release_Id is int releaseId ? new ReleaseModel(releaseId, this.db) : null);
            this.promotions = new(() => this.db.Builds_GetPromotionsAsync(buildId).GetAwaiter().GetResult());
            this.variables = new(() => this.db.Variables_GetBuildVariables(buildId));
            this.targetExecutions = new(() => this.db.Builds_GetStageTargetExecutions(buildId: buildId));
            this.scheduled = new(() => this.db.Promotions_GetScheduledAsync(DateTime.MaxValue).GetAwaiter().GetResult().Where(p => p.Build_Id == buildId).ToList());
        }

        public int BuildId { get; }
        /// <summary>Null when there is no such build.</summary>
        public Builds_Extended Build => this.build.Value;
        /// <summary>The build's release; null for a build outside a release.</summary>
        public ReleaseModel ReleaseModel => this.releaseModel.Value;
        /// <summary>The build's promotions to stages, oldest first.</summary>
        public List<BuildPromotions_Extended> BuildPromotions => this.promotions.Value;
        public List<BuildVariables> BuildVariables => this.variables.Value;
        /// <summary>The deployments of the build's stage targets, latest first.</summary>
        public List<PipelineStageTargetExecutions_Extended> TargetExecutions => this.targetExecutions.Value;
        public List<BuildPromotionsScheduled_Extended> ScheduledBuildPromotions => this.scheduled.Value;

        /// <summary>Marks the build, and its release, as deployed.</summary>
        public static Task SetDeployedAsync(Builds_Extended build, DB.Context db = null) => (db ?? DB.Context.Default).Builds_DeployBuildAsync(build.Build_Id);
    }
}
