/*
 * Holds one row of the Calendars26 table: a calendar's name, its configuration XML and the date it
 * was last modified.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "Calendars26".</summary>
    public sealed partial class Calendars26
    {
        public int Calendar_Id { get; set; }
        public string Calendar_Name { get; set; }
        public string Calendar_Configuration { get; set; }
        public DateTime? ModifiedOn_Date { get; set; }
    }
}
