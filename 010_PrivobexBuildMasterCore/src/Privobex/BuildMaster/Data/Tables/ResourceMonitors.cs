/*
 * Holds one resource monitor: optional application and secure resource ids, trigger configuration,
 * an inactive flag, and the date, error message and error stack text of its last run.
 */
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ResourceMonitors".</summary>
    public sealed partial class ResourceMonitors
    {
        public int ResourceMonitor_Id { get; set; }
        public int? Application_Id { get; set; }
        public int? SecureResource_Id { get; set; }
        public string Trigger_Configuration { get; set; }
        public YNIndicator Inactive_Indicator { get; set; }
        public DateTime? LastRun_Date { get; set; }
        public string LastRunErrorMessage_Text { get; set; }
        public string LastRunErrorStack_Text { get; set; }
    }
}
