/*
 * Pairs an execution with the name of its execution type and that execution's configuration, kept
 * as text.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ManualExecutions".</summary>
    public sealed partial class ManualExecutions
    {
        public int Execution_Id { get; set; }
        public string ExecutionType_Name { get; set; }
        public string Execution_Configuration { get; set; }
    }
}
