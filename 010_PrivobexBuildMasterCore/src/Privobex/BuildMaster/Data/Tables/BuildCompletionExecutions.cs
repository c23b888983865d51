namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "BuildCompletionExecutions".</summary>
    public sealed partial class BuildCompletionExecutions
    {
        public int Execution_Id { get; set; }
        public int Build_Id { get; set; }
        public string BuildStatus_Name { get; set; }
    }
}
