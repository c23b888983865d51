/*
 * Holds one release row: its number, name and sequence within an application, its pipeline,
 * template and status names, and who created or cancelled it and when. It also carries optional
 * Git and CI names.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "Releases".</summary>
    public sealed partial class Releases
    {
        public int Release_Id { get; set; }
        public int Application_Id { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public int Release_Sequence { get; set; }
        public string Pipeline_Name { get; set; }
        public string ReleaseTemplate_Name { get; set; }
        public string ReleaseStatus_Name { get; set; }
        public DateTime? CreatedOn_Date { get; set; }
        public string CreatedBy_User_Name { get; set; }
        /// <summary>
        /// Nullable; read together with the cancelling user name and the reason text below.
        /// </summary>
        public DateTime? CancelledOn_Date { get; set; }
        public string CancelledBy_User_Name { get; set; }
        public string CancelledReason_Text { get; set; }
        public string GitRepository_Name { get; set; }
        public string GitBranch_Name { get; set; }
        public string CIProject_Name { get; set; }
        public string CIScope_Name { get; set; }
    }
}
