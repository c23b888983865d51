namespace Privobex.BuildMaster.Execution
{
    /// <summary>What a running plan knows of the execution it belongs to.</summary>
    public interface IExecutionData
    {
        int Execution_Id { get; }
        string ExecutionMode_Code { get; }
        int? ApplicationGroup_Id { get; }
        int? Application_Id { get; }
        int? Release_Id { get; }
        string Release_Number { get; }
        int? Build_Id { get; }
        int? Environment_Id { get; }
        int? Promotion_Id { get; }
        string Pipeline_Name { get; }
        string PipelineStage_Name { get; }
    }
}
