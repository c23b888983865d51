/*
 * Holds a fixed set of scope ids as an IBuildMasterContext. The first constructor takes each id
 * directly and leaves ProjectId, PipelineId, PipelineStageName and CancellationToken at their
 * defaults. The second copies another context, replacing its build, release and promotion,
 * dropping its deployable and adding a pipeline stage name.
 */
using System.Threading;
using Privobex.BuildMaster.Rafts;

namespace Privobex.BuildMaster.Extensibility
{
    /// <summary>A context made of the ids it is given; whatever is not given is null.</summary>
    public class SimpleBuildMasterContext : IBuildMasterContext
    {
        /// <summary>
        /// Every id is optional, so a context built with only applicationId has null for all the
        /// other ids.
        /// </summary>
        public SimpleBuildMasterContext(
            int? applicationGroupId = null,
            int? applicationId = null,
            int? deployableId = null,
            int? environmentId = null,
            int? serverId = null,
            int? executionId = null,
            int? serverRoleId = null,
            int? releaseId = null,
            int? buildId = null,
            int? promotionId = null)
        {
            this.ApplicationGroupId = applicationGroupId;
            this.ApplicationId = applicationId;
            this.DeployableId = deployableId;
            this.EnvironmentId = environmentId;
            this.ServerId = serverId;
            this.ExecutionId = executionId;
            this.ServerRoleId = serverRoleId;
            this.ReleaseId = releaseId;
            this.BuildId = buildId;
            this.PromotionId = promotionId;
        }
        /// <summary>The scope of <paramref name="context"/> narrowed to a build (and its release, promotion and pipeline stage).</summary>
        public SimpleBuildMasterContext(IBuildMasterContext context, int? buildId, int? releaseId, int? promotionId, string pipelineStageName)
            : this(context.ApplicationGroupId, context.ApplicationId, null, context.EnvironmentId, context.ServerId, context.ExecutionId, context.ServerRoleId, releaseId, buildId, promotionId)
        {
            // The chained constructor has no parameters for these four, so they are copied here;
            // without this the narrowed context would lose its project, its pipeline and the
            // caller's cancellation.
            this.ProjectId = context.ProjectId;
            this.PipelineId = context.PipelineId;
            this.PipelineStageName = pipelineStageName;
            this.CancellationToken = context.CancellationToken;
        }

        /// <summary>
        /// All properties are get-only and set only by the constructors, so a context never changes
        /// after it is built.
        /// </summary>
        public int? ApplicationGroupId { get; }
        public int? ApplicationId { get; }
        public int? DeployableId { get; }
        public int? EnvironmentId { get; }
        public int? ServerId { get; }
        public int? ServerRoleId { get; }
        public int? ExecutionId { get; }
        public int? ReleaseId { get; }
        public int? BuildId { get; }
        public int? PromotionId { get; }
        public int? ProjectId { get; }
        public RaftItemId PipelineId { get; }
        public string PipelineStageName { get; }
        public CancellationToken CancellationToken { get; }
    }
}
