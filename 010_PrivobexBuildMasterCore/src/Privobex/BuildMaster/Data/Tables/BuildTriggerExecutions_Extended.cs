/*
 * Holds one row of the BuildTriggerExecutions_Extended view: the BuildTriggerExecutions columns
 * plus the repository monitor name, a release number filter text, and application and application
 * group details. Every id except Execution_Id is nullable.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "BuildTriggerExecutions_Extended".</summary>
    public sealed partial class BuildTriggerExecutions_Extended
    {
        public int Execution_Id { get; set; }
        public string Plan_Name { get; set; }
        public int? RepositoryMonitor_Id { get; set; }
        public string RepositoryMonitor_Name { get; set; }
        public string ReleaseNumberFilter_Text { get; set; }
        public int? ResourceMonitor_Id { get; set; }
        public string Branch_Name { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? ApplicationGroup_Id { get; set; }
    }
}
