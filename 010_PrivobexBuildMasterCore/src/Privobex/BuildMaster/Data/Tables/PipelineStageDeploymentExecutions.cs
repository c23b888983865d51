namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "PipelineStageDeploymentExecutions".</summary>
    public sealed partial class PipelineStageDeploymentExecutions
    {
        public int Execution_Id { get; set; }
        public int Promotion_Id { get; set; }
    }
}
