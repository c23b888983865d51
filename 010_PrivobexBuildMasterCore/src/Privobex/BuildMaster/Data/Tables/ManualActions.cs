/*
 * Carries one row of ManualActions: a numbered action within an execution, its task texts,
 * assignee, start date and completion state.
 */
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ManualActions".</summary>
    public sealed partial class ManualActions
    {
        public int Execution_Id { get; set; }
        public int ManualAction_Sequence { get; set; }
        public string Task_Name { get; set; }
        public string Task_Description { get; set; }
        public string AssignedTo_Principal_Name { get; set; }
        public DateTime ActionStarted_Date { get; set; }
        /// <summary>
        /// A YNIndicator, not a bool.
        /// </summary>
        public YNIndicator ActionComplete_Indicator { get; set; }
        public string CompletedBy_User_Name { get; set; }
        /// <summary>
        /// Completed_Date is nullable while ActionStarted_Date is not.
        /// </summary>
        public DateTime? Completed_Date { get; set; }
    }
}
