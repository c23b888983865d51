/*
 * Carries one row of ExecutionLogScopes: a numbered scope within an execution, with start and end
 * dates and a highest-level value.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ExecutionLogScopes".</summary>
    public sealed partial class ExecutionLogScopes
    {
        public int Execution_Id { get; set; }
        public int Scope_Sequence { get; set; }
        /// <summary>
        /// Nullable, so a row may have no parent scope.
        /// </summary>
        public int? Parent_Scope_Sequence { get; set; }
        /// <summary>
        /// Scope name is held as raw bytes, not a string.
        /// </summary>
        public byte[] Scope_Name { get; set; }
        public DateTime Start_Date { get; set; }
        public DateTime? End_Date { get; set; }
        public int? HighestLogEntry_Level { get; set; }
    }
}
