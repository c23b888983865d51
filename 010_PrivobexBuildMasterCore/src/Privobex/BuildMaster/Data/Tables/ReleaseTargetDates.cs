/*
 * Holds one named target of a release with a start and an end date, keyed by its own id and the
 * release id.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ReleaseTargetDates".</summary>
    public sealed partial class ReleaseTargetDates
    {
        public int ReleaseTargetDate_Id { get; set; }
        public int Release_Id { get; set; }
        public string Target_Name { get; set; }
        public DateTime Start_Date { get; set; }
        public DateTime End_Date { get; set; }
    }
}
