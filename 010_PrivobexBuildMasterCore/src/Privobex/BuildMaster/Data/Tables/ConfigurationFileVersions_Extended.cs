/*
 * Holds one row of the ConfigurationFileVersions_Extended view: the version columns plus the
 * file's variable replacement code and path, and nullable application, application group and
 * environment ids.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "ConfigurationFileVersions_Extended".</summary>
    public sealed partial class ConfigurationFileVersions_Extended
    {
        public int ConfigurationFile_Id { get; set; }
        public string Instance_Name { get; set; }
        public int Version_Number { get; set; }
        public byte[] File_Bytes { get; set; }
        public string VersionNotes_Text { get; set; }
        /// <summary>
        /// Copied from the owning file row, so every version of that file shows the same code.
        /// </summary>
        public string VariableReplacement_Code { get; set; }
        public DateTime CreatedOn_Date { get; set; }
        public string CreatedBy_User_Name { get; set; }
        public int? Application_Id { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public int? Environment_Id { get; set; }
        public string FilePath_Text { get; set; }
    }
}
