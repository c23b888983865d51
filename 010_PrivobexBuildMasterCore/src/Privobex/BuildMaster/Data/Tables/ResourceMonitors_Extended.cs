/*
 * Carries a resource monitor's columns together with the application name and the secure
 * resource's name and configuration. It also carries a monitor configuration text that the
 * ResourceMonitors row does not have.
 */
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "ResourceMonitors_Extended".</summary>
    public sealed partial class ResourceMonitors_Extended
    {
        public int ResourceMonitor_Id { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? SecureResource_Id { get; set; }
        public string SecureResource_Name { get; set; }
        public string SecureResource_Configuration { get; set; }
        public string Trigger_Configuration { get; set; }
        public YNIndicator Inactive_Indicator { get; set; }
        public DateTime? LastRun_Date { get; set; }
        /// <summary>
        /// Message and stack text of the last run's error, kept next to LastRun_Date.
        /// </summary>
        public string LastRunErrorMessage_Text { get; set; }
        public string LastRunErrorStack_Text { get; set; }
        public string ResourceMonitor_Configuration { get; set; }
    }
}
