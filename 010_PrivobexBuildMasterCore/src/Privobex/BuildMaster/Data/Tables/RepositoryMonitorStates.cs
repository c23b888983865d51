/*
 * Keeps a repository monitor's state as configuration text for each application and branch name,
 * under the monitor id.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "RepositoryMonitorStates".</summary>
    public sealed partial class RepositoryMonitorStates
    {
        public int RepositoryMonitor_Id { get; set; }
        public int Application_Id { get; set; }
        public string Branch_Name { get; set; }
        public string RepositoryState_Configuration { get; set; }
    }
}
