/*
 * Mirrors the Applications columns one property each, with no logic in this part.
 */
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "Applications".</summary>
    public sealed partial class Applications
    {
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        public string Application_Description { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        /// <summary>
        /// Nullable; Applications_Extended falls back to the default raft when its own Raft_Id is
        /// null.
        /// </summary>
        public int? Raft_Id { get; set; }
        public string BuildNumber_Scheme_Name { get; set; }
        public string ReleaseNumber_Scheme_Name { get; set; }
        /// <summary>
        /// Raw XML text, kept unparsed in this class.
        /// </summary>
        public string ApplicationConfiguration_Xml { get; set; }
        public string Notes_Text { get; set; }
        public YNIndicator Active_Indicator { get; set; }
    }
}
