using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

// What the build and release models read and write (0820_BuildModel.sql).
partial class DB
{
    public static List<BuildNotes_Extended> Builds_GetBuildNotes(int? buildId) => Context.Default.Builds_GetBuildNotes(buildId);
    public static List<ReleaseNotes_Extended> Releases_GetReleaseNotes(int? releaseId) => Context.Default.Releases_GetReleaseNotes(releaseId);
    public static List<BuildPromotionApprovals> Promotions_GetApprovals(int? buildId) => Context.Default.Promotions_GetApprovals(buildId);
    public static List<PipelineStageDeploymentExecutions_Extended> Builds_GetStageExecutions(int? buildId) => Context.Default.Builds_GetStageExecutions(buildId);

    partial class Context
    {
        public List<BuildNotes_Extended> Builds_GetBuildNotes(int? buildId) => this.Rows<BuildNotes_Extended>("Builds_GetBuildNotes", buildId);
        public List<ReleaseNotes_Extended> Releases_GetReleaseNotes(int? releaseId) => this.Rows<ReleaseNotes_Extended>("Releases_GetReleaseNotes", releaseId);
        public List<BuildPromotionApprovals> Promotions_GetApprovals(int? buildId) => this.Rows<BuildPromotionApprovals>("Promotions_GetApprovals", buildId);
        /// <summary>The build's deployments to its stages, latest first.</summary>
        public List<PipelineStageDeploymentExecutions_Extended> Builds_GetStageExecutions(int? buildId) => this.Rows<PipelineStageDeploymentExecutions_Extended>("Builds_GetStageExecutions", buildId);

        /// <summary>The new build's id; without a number it takes the next in sequence.</summary>
        public Task<int> Builds_CreateBuildAsync(int applicationId, string releaseNumber, string buildNumber, string pipelineName, string userName)
            => this.ScalarAsync<int>("Builds_CreateBuild", applicationId, releaseNumber, buildNumber, pipelineName, userName);
        /// <summary>The new promotion's id; the build's schedule to that stage is cleared.</summary>
        public Task<int> Builds_PromoteBuildAsync(int buildId, string pipelineStageName, string userName, YNIndicator forced, string comments)
            => this.ScalarAsync<int>("Builds_PromoteBuild", buildId, pipelineStageName, userName, forced.ToString(), comments);
        public Task<int> Builds_CreateStageExecutionAsync(int promotionId, string variablesXml, DateTime? startDate, string userName)
            => this.ScalarAsync<int>("Builds_CreateStageExecution", promotionId, variablesXml, startDate, userName);
        public Task<int> Builds_CreateBuildExecutionAsync(int buildId, string scriptName, int? serverId, string userName)
            => this.ScalarAsync<int>("Builds_CreateBuildExecution", buildId, scriptName, serverId, userName);
        public Task Builds_RejectBuildAsync(int buildId, string userName, string rejectionNotes) => this.CallAsync("Builds_RejectBuild", buildId, userName, rejectionNotes);
        /// <summary>A new pending execution of the pipeline's OtterScript listeners for the build that left it with the status; returns its id.</summary>
        public Task<int> Builds_CreateBuildCompletionExecutionAsync(int buildId, string buildStatusName)
            => this.ScalarAsync<int>("Builds_CreateBuildCompletionExecution", buildId, buildStatusName);
    }
}
