/*
 * Carries one row of PipelineStageTargetExecutions: an execution for a promotion with an optional
 * deployment-execution link, an optional target index and a plan name.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "PipelineStageTargetExecutions".</summary>
    public sealed partial class PipelineStageTargetExecutions
    {
        public int Execution_Id { get; set; }
        public int Promotion_Id { get; set; }
        public int? PipelineStageDeploymentExecution_Id { get; set; }
        public int? PipelineStageTarget_Index { get; set; }
        public string Plan_Name { get; set; }
    }
}
