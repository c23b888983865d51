using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ExecutionLogEntries", under the name the code reads it by.</summary>
    public sealed partial class ScopedExecutionLogEntries
    {
        public int Execution_Id { get; set; }
        public int LogEntry_Sequence { get; set; }
        public int Scope_Sequence { get; set; }
        public int LogEntry_Level { get; set; }
        public byte[] LogEntry_Text { get; set; }
        public DateTime LogEntry_Date { get; set; }
    }
}
