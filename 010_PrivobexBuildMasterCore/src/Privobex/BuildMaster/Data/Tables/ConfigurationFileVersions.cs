/*
 * Holds one row of the ConfigurationFileVersions table: one numbered version of a file instance,
 * with its content bytes, notes, and creation date and user.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ConfigurationFileVersions".</summary>
    public sealed partial class ConfigurationFileVersions
    {
        public int ConfigurationFile_Id { get; set; }
        public string Instance_Name { get; set; }
        public int Version_Number { get; set; }
        public byte[] File_Bytes { get; set; }
        public string VersionNotes_Text { get; set; }
        public DateTime CreatedOn_Date { get; set; }
        public string CreatedBy_User_Name { get; set; }
    }
}
