using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static void Promotions_AddApproval(int buildId, string pipelineStageName, int requirementIndex, string approvalTypeCode, string userName, string requirementDescription, string comments)
        => Context.Default.Promotions_AddApproval(buildId, pipelineStageName, requirementIndex, approvalTypeCode, userName, requirementDescription, comments);
    public static void Promotions_DeleteApproval(int approvalId) => Context.Default.Promotions_DeleteApproval(approvalId);
    public static Task<List<BuildPromotionsScheduled_Extended>> Promotions_GetScheduledAsync(DateTime scheduledDate) => Context.Default.Promotions_GetScheduledAsync(scheduledDate);
    public static void Promotions_SchedulePromotion(int Build_Id, string PipelineStage_Name, DateTime? PromoteOn_Date, string Comments = null, string variables = null, DateTime? PromoteAfter = null)
        => Context.Default.Promotions_SchedulePromotion(Build_Id, PipelineStage_Name, PromoteOn_Date, Comments, variables, PromoteAfter);
    public static Task Promotions_SetAutomaticRequirementStatusAsync(int requirementId, int applicationId, string releaseNumber, string buildNumber, string pipelineStageName, bool met, bool error, string statusText)
        => Context.Default.Promotions_SetAutomaticRequirementStatusAsync(requirementId, applicationId, releaseNumber, buildNumber, pipelineStageName, met, error, statusText);

    partial class Context
    {
        public void Promotions_AddApproval(int buildId, string pipelineStageName, int requirementIndex, string approvalTypeCode, string userName, string requirementDescription, string comments)
            => this.Call("Promotions_AddApproval", buildId, pipelineStageName, requirementIndex, approvalTypeCode, userName, requirementDescription, comments);
        public void Promotions_DeleteApproval(int approvalId) => this.Call("Promotions_DeleteApproval", approvalId);

        /// <summary>The scheduled promotions due by the date given (UTC), earliest first.</summary>
        public Task<List<BuildPromotionsScheduled_Extended>> Promotions_GetScheduledAsync(DateTime scheduledDate) => this.RowsAsync<BuildPromotionsScheduled_Extended>("Promotions_GetScheduled", scheduledDate);

        /// <summary>
        /// Schedules the promotion for the date (UTC) given, or once the "after" date has passed,
        /// replacing an earlier schedule of the build and stage; with neither, clears it.
        /// </summary>
        public void Promotions_SchedulePromotion(int Build_Id, string PipelineStage_Name, DateTime? PromoteOn_Date, string Comments = null, string variables = null, DateTime? PromoteAfter = null)
            => this.Call("Promotions_SchedulePromotion", Build_Id, PipelineStage_Name, PromoteOn_Date, Comments, variables, PromoteAfter);
        /// <summary>Schedules the promotion to the stage for the time given; no stage, nothing to schedule.</summary>
        public Task Promotions_SchedulePromotionAsync(int buildId, string stageName, DateTime timestamp)
            => this.CallAsync("Promotions_SchedulePromotion", buildId, stageName, timestamp, null, null, null);

        /// <summary>Records whether the requirement is met for the build that the application, release and build numbers name.</summary>
        public Task Promotions_SetAutomaticRequirementStatusAsync(int requirementId, int applicationId, string releaseNumber, string buildNumber, string pipelineStageName, bool met, bool error, string statusText)
            => this.CallAsync("Promotions_SetAutomaticRequirementStatus", requirementId, applicationId, releaseNumber, buildNumber, pipelineStageName, met, error, statusText);
    }
}

