/*
 * Links an execution to the retention policy it ran, with an optional Y/N indicator for a
 * simulation run.
 */
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "RetentionPolicyExecutions".</summary>
    public sealed partial class RetentionPolicyExecutions
    {
        public int Execution_Id { get; set; }
        public int RetentionPolicy_Id { get; set; }
        public YNIndicator? Simulation_Indicator { get; set; }
    }
}
