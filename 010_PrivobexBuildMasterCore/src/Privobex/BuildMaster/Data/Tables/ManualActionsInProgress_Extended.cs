/*
 * Carries one view row: the ManualActions columns up to ActionComplete_Indicator, then the
 * execution's application, environment, build and release details.
 */
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "ManualActionsInProgress_Extended".</summary>
    public sealed partial class ManualActionsInProgress_Extended
    {
        public int Execution_Id { get; set; }
        public int ManualAction_Sequence { get; set; }
        public string Task_Name { get; set; }
        public string Task_Description { get; set; }
        public string AssignedTo_Principal_Name { get; set; }
        public DateTime ActionStarted_Date { get; set; }
        /// <summary>
        /// Completer name and date from the table are absent here.
        /// </summary>
        public YNIndicator ActionComplete_Indicator { get; set; }
        /// <summary>
        /// Every id below is nullable, with names and numbers as strings.
        /// </summary>
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Environment_Id { get; set; }
        public int? Build_Id { get; set; }
        public string Build_Number { get; set; }
        public int? Release_Id { get; set; }
        public string Release_Name { get; set; }
        public string Release_Number { get; set; }
    }
}
