/*
 * Carries one view row: the EventOccurences columns plus the event's description and the names of
 * its application and environment.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "EventOccurences_Extended".</summary>
    public sealed partial class EventOccurences_Extended
    {
        public int EventOccurence_Id { get; set; }
        public string Event_Code { get; set; }
        public string Event_Description { get; set; }
        public DateTime Occurence_Date { get; set; }
        public string User_Name { get; set; }
        /// <summary>
        /// Ids stay nullable as in the table; the names beside them are strings that may be null.
        /// </summary>
        public int? ApplicationGroup_Id { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Environment_Id { get; set; }
        public string Environment_Name { get; set; }
        public int? Release_Id { get; set; }
        public int? Build_Id { get; set; }
        public int? Execution_Id { get; set; }
        /// <summary>
        /// Server has an id here but no name.
        /// </summary>
        public int? Server_Id { get; set; }
    }
}
