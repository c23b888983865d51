/*
 * Holds one row of the BuildTriggerExecutions table: an execution's plan name and branch, with an
 * optional repository monitor id and resource monitor id.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "BuildTriggerExecutions".</summary>
    public sealed partial class BuildTriggerExecutions
    {
        public int Execution_Id { get; set; }
        public string Plan_Name { get; set; }
        public int? RepositoryMonitor_Id { get; set; }
        public int? ResourceMonitor_Id { get; set; }
        public string Branch_Name { get; set; }
    }
}
