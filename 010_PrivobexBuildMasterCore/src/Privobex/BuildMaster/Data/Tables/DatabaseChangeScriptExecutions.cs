/*
 * Holds one row of the DatabaseChangeScriptExecutions table: an execution, a database connection
 * and a text field of script ids.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "DatabaseChangeScriptExecutions".</summary>
    public sealed partial class DatabaseChangeScriptExecutions
    {
        public int Execution_Id { get; set; }
        public int DatabaseConnection_Id { get; set; }
        public string ScriptIds_Csv { get; set; }
    }
}
