/*
 * Mirrors the BuildPromotionApprovals columns: one approval recorded against a build's pipeline
 * stage, with its requirement, approver and comments.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "BuildPromotionApprovals".</summary>
    public sealed partial class BuildPromotionApprovals
    {
        public int Approval_Id { get; set; }
        public int Build_Id { get; set; }
        public string PipelineStage_Name { get; set; }
        /// <summary>
        /// A plain int with no range check in this class.
        /// </summary>
        public int Requirement_Index { get; set; }
        public string ApprovalType_Code { get; set; }
        public string User_Name { get; set; }
        public string Requirement_Description { get; set; }
        public DateTime Approved_Date { get; set; }
        public string Comments_Text { get; set; }
    }
}
