/*
 * Mirrors the BuildExecutions_Extended view: the BuildExecutions columns with build, application
 * and release details and the execution's codes and dates.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "BuildExecutions_Extended".</summary>
    public sealed partial class BuildExecutions_Extended
    {
        public int Execution_Id { get; set; }
        public int Build_Id { get; set; }
        public string Script_Name { get; set; }
        public int? Server_Id { get; set; }
        public string Build_Number { get; set; }
        /// <summary>
        /// Nullable here, unlike the int Application_Id of BuildCompletionExecutions_Extended and
        /// IBuildData.
        /// </summary>
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Release_Id { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public string ExecutionRunState_Code { get; set; }
        public string ExecutionStatus_Code { get; set; }
        public DateTime CreatedOn_Date { get; set; }
        public DateTime ExecutionStart_Date { get; set; }
        public DateTime? ExecutionEnded_Date { get; set; }
        /// <summary>
        /// Of the four dates only CreatedOn_Date and ExecutionStart_Date are non-nullable.
        /// </summary>
        public DateTime? CanceledOn_Date { get; set; }
    }
}
