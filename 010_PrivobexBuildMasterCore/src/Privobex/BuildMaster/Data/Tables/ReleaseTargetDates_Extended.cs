/*
 * Carries a release target's name and its start and end dates. Alongside them it carries the
 * release number, name and pipeline name, and the id and name of the application the release
 * belongs to.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "ReleaseTargetDates_Extended".</summary>
    public sealed partial class ReleaseTargetDates_Extended
    {
        public int ReleaseTargetDate_Id { get; set; }
        public int Release_Id { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public string Pipeline_Name { get; set; }
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        public string Target_Name { get; set; }
        public DateTime Start_Date { get; set; }
        public DateTime End_Date { get; set; }
    }
}
