using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the routine "Calendars_GetDeployments": a deployment shown on a calendar.</summary>
    public sealed partial class Calendars_GetDeployments
    {
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Release_Id { get; set; }
        public string Release_Name { get; set; }
        public string Pipeline_Name { get; set; }
        public string PipelineStage_Name { get; set; }
        public DateTime Start_Date { get; set; }
        public DateTime? End_Date { get; set; }
    }
}
