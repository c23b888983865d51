/*
 * Mirrors the BuildExecutions columns, tying an execution to a build, script and optional server.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "BuildExecutions".</summary>
    public sealed partial class BuildExecutions
    {
        public int Execution_Id { get; set; }
        public int Build_Id { get; set; }
        public string Script_Name { get; set; }
        public int? Server_Id { get; set; }
    }
}
