/*
 * Holds one row of the ConfigurationFileVersions_Combined view: a file's version number with a
 * nullable creation date, creator and notes, and no instance name.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "ConfigurationFileVersions_Combined".</summary>
    public sealed partial class ConfigurationFileVersions_Combined
    {
        public int ConfigurationFile_Id { get; set; }
        public int Version_Number { get; set; }
        public DateTime? Version_CreatedOn_Date { get; set; }
        public string Version_CreatedBy_User_Name { get; set; }
        public string VersionNotes_Text { get; set; }
    }
}
