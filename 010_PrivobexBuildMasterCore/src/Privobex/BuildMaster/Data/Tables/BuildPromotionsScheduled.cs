/*
 * Mirrors the BuildPromotionsScheduled columns: a promotion of a build to a pipeline stage set for
 * PromoteOn_Date, with its comments and variables.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "BuildPromotionsScheduled".</summary>
    public sealed partial class BuildPromotionsScheduled
    {
        public int Build_Id { get; set; }
        public string PipelineStage_Name { get; set; }
        public DateTime PromoteOn_Date { get; set; }
        public string Comments_Text { get; set; }
        public string Variables_Xml { get; set; }
        public string ScheduledBy_User_Name { get; set; }
    }
}
