/*
 * Holds one repository monitor: its name and its scope by application or application group, with
 * its configuration text and its branch and release number filters. It also holds a cron
 * expression text, the plan name to run, an optional server to run on, Y/N flags for creating
 * variables and for being active, and the last run date.
 */
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "RepositoryMonitors".</summary>
    public sealed partial class RepositoryMonitors
    {
        public int RepositoryMonitor_Id { get; set; }
        public string RepositoryMonitor_Name { get; set; }
        public int? Application_Id { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public string RepositoryMonitor_Configuration { get; set; }
        public string BranchFilter_Text { get; set; }
        public string ReleaseNumberFilter_Text { get; set; }
        public string CronExpression_Text { get; set; }
        public string Plan_Name { get; set; }
        public int? ExecuteOn_Server_Id { get; set; }
        public YNIndicator CreateVariables_Indicator { get; set; }
        public YNIndicator Active_Indicator { get; set; }
        public DateTime? LastRun_Date { get; set; }
    }
}
