/*
 * Mirrors the BuildPromotionRequirementStatuses columns: the result of checking one requirement of
 * a build's pipeline stage.
 */
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "BuildPromotionRequirementStatuses".</summary>
    public sealed partial class BuildPromotionRequirementStatuses
    {
        /// <summary>
        /// Held as a string, not a number.
        /// </summary>
        public string Requirement_Id { get; set; }
        public int Build_Id { get; set; }
        public string PipelineStage_Name { get; set; }
        public YNIndicator Met_Indicator { get; set; }
        /// <summary>
        /// Met and error are separate YNIndicator flags.
        /// </summary>
        public YNIndicator Error_Indicator { get; set; }
        public string Status_Text { get; set; }
        public DateTime Checked_Date { get; set; }
    }
}
