/*
 * Holds one row of the DatabaseChangeScriptExecutions_Extended view. It has the execution's
 * connection and script ids plus the connection and application names, the run state and status
 * codes, and the start and end dates.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "DatabaseChangeScriptExecutions_Extended".</summary>
    public sealed partial class DatabaseChangeScriptExecutions_Extended
    {
        public int Execution_Id { get; set; }
        public int DatabaseConnection_Id { get; set; }
        public string DatabaseConnection_Name { get; set; }
        public string ScriptIds_Csv { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public string ExecutionRunState_Code { get; set; }
        public string ExecutionStatus_Code { get; set; }
        public DateTime Start_Date { get; set; }
        /// <summary>
        /// Nullable, so an execution row may carry a start date without an end date.
        /// </summary>
        public DateTime? End_Date { get; set; }
        /// <summary>The server that the connection runs its scripts on.</summary>
        public int? Server_Id { get; set; }
        public string Server_Name { get; set; }
    }
}
