/*
 * Carries one row of EventOccurences: an event code, a date and a user name, plus optional ids of
 * related records.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "EventOccurences".</summary>
    public sealed partial class EventOccurences
    {
        public int EventOccurence_Id { get; set; }
        public string Event_Code { get; set; }
        public DateTime Occurence_Date { get; set; }
        public string User_Name { get; set; }
        /// <summary>
        /// Every id from here down is nullable, so any of them may be absent on a row.
        /// </summary>
        public int? ApplicationGroup_Id { get; set; }
        public int? Application_Id { get; set; }
        public int? Environment_Id { get; set; }
        public int? Release_Id { get; set; }
        public int? Build_Id { get; set; }
        public int? Execution_Id { get; set; }
        public int? Server_Id { get; set; }
    }
}
