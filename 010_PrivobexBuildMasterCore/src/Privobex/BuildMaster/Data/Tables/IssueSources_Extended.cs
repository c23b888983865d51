/*
 * Carries one view row: the IssueSources columns in the same order, with group and application
 * names after their ids.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "IssueSources_Extended".</summary>
    public sealed partial class IssueSources_Extended
    {
        public int IssueSource_Id { get; set; }
        public string IssueSource_Name { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public string ApplicationGroup_Name { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public string IssueSource_Configuration { get; set; }
        /// <summary>
        /// Last pull date and error stay nullable as in the table.
        /// </summary>
        public DateTime? Last_Pull_Date { get; set; }
        public string Last_Error_Text { get; set; }
    }
}
