/*
 * Carries a retention policy's columns plus the name of the environment it purges in. The purge
 * window is given as a start and a duration, both in minutes and both nullable, so a policy can
 * carry no window at all; the modification date is nullable too.
 */
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "RetentionPolicies_Extended".</summary>
    public sealed partial class RetentionPolicies_Extended
    {
        public int RetentionPolicy_Id { get; set; }
        public string RetentionPolicy_Name { get; set; }
        public string PurgeType_Code { get; set; }
        public string RetentionPolicy_Configuration { get; set; }
        public int? PurgeIn_Environment_Id { get; set; }
        public string PurgeIn_Environment_Name { get; set; }
        public int? Retention_Size { get; set; }
        public YNIndicator? PurgeOrphanedArtifacts_Indicator { get; set; }
        public int? PurgeWindow_Start_Minutes { get; set; }
        public int? PurgeWindow_Duration_Minutes { get; set; }
        public YNIndicator Active_Indicator { get; set; }
        public DateTime CreatedOn_Date { get; set; }
        public DateTime? ModifiedOn_Date { get; set; }
    }
}
