/*
 * Carries a retention policy execution link with the execution's run state and status codes and
 * its start date. End_Date is nullable, so an execution can carry no end date.
 */
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "RetentionPolicyExecutions_Extended".</summary>
    public sealed partial class RetentionPolicyExecutions_Extended
    {
        public int Execution_Id { get; set; }
        public int RetentionPolicy_Id { get; set; }
        public YNIndicator? Simulation_Indicator { get; set; }
        public string ExecutionRunState_Code { get; set; }
        public string ExecutionStatus_Code { get; set; }
        public DateTime Start_Date { get; set; }
        public DateTime? End_Date { get; set; }
    }
}
