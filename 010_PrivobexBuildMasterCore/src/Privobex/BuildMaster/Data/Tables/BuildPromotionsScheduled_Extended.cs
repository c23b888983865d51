/*
 * Mirrors the BuildPromotionsScheduled_Extended view: the BuildPromotionsScheduled columns with
 * build number, pipeline, application and release details beside them.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "BuildPromotionsScheduled_Extended".</summary>
    public sealed partial class BuildPromotionsScheduled_Extended
    {
        public int Build_Id { get; set; }
        public string Build_Number { get; set; }
        public string Pipeline_Name { get; set; }
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        /// <summary>
        /// Nullable, unlike Build_Id and Application_Id.
        /// </summary>
        public int? Release_Id { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public string PipelineStage_Name { get; set; }
        public DateTime PromoteOn_Date { get; set; }
        public string Comments_Text { get; set; }
        /// <summary>
        /// Raw XML text, as in BuildPromotionsScheduled; nothing in this class parses it.
        /// </summary>
        public string Variables_Xml { get; set; }
        public string ScheduledBy_User_Name { get; set; }
    }
}
