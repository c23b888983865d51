/*
 * Carries one view row of an execution with a type name, configuration text, run state, status and
 * dates.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "ManualExecutions_Extended".</summary>
    public sealed partial class ManualExecutions_Extended
    {
        public int Execution_Id { get; set; }
        public string ExecutionType_Name { get; set; }
        /// <summary>
        /// Configuration as one string.
        /// </summary>
        public string Execution_Configuration { get; set; }
        public string ExecutionRunState_Code { get; set; }
        public string ExecutionStatus_Code { get; set; }
        public DateTime CreatedOn_Date { get; set; }
        public DateTime Start_Date { get; set; }
        /// <summary>
        /// End_Date is nullable; CreatedOn_Date and Start_Date are not.
        /// </summary>
        public DateTime? End_Date { get; set; }
    }
}
