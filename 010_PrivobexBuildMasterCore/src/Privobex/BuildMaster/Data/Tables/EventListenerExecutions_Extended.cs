/*
 * Carries one view row: the EventListenerExecutions columns plus run state, status, timing and
 * cancellation details of the execution.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "EventListenerExecutions_Extended".</summary>
    public sealed partial class EventListenerExecutions_Extended
    {
        public int Execution_Id { get; set; }
        public int? EventListener_Id { get; set; }
        public int? EventOccurrence_Id { get; set; }
        public byte[] PlanText_Bytes { get; set; }
        /// <summary>
        /// Run state and status are plain strings here, not enums.
        /// </summary>
        public string ExecutionRunState_Code { get; set; }
        public string ExecutionStatus_Code { get; set; }
        public DateTime CreatedOn_Date { get; set; }
        public DateTime ExecutionStart_Date { get; set; }
        /// <summary>
        /// Nullable, so a row may carry no end or cancel date.
        /// </summary>
        public DateTime? ExecutionEnded_Date { get; set; }
        public DateTime? CanceledOn_Date { get; set; }
        public string CanceledBy_User_Name { get; set; }
    }
}
