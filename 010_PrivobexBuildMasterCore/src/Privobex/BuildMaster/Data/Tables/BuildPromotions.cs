/*
 * Mirrors the BuildPromotions columns: a build's promotion to a pipeline stage with its status,
 * who promoted it, forcing flag, comments, variables and any status override.
 */
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "BuildPromotions".</summary>
    public sealed partial class BuildPromotions
    {
        public int Promotion_Id { get; set; }
        public int Build_Id { get; set; }
        public string PipelineStage_Name { get; set; }
        public string PromotionStatus_Name { get; set; }
        public DateTime Promoted_Date { get; set; }
        public string PromotedBy_User_Name { get; set; }
        public YNIndicator Forced_Indicator { get; set; }
        public string Comments_Text { get; set; }
        public string Variables_Xml { get; set; }
        /// <summary>
        /// These three override fields are nullable or free text, so a row may carry no override.
        /// </summary>
        public DateTime? StatusOverridden_Date { get; set; }
        public string StatusOverriddenBy_User_Name { get; set; }
        public string StatusOverriddenReason_Text { get; set; }
    }
}
