/*
 * Holds one row of the ConfigurationFileInstances_Extended view. It has the instance columns plus
 * the file's application, path and variable replacement code, and the environment name. It also
 * carries the latest version's number, bytes, notes and creator, and a display sequence.
 */
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "ConfigurationFileInstances_Extended".</summary>
    public sealed partial class ConfigurationFileInstances_Extended
    {
        public int ConfigurationFile_Id { get; set; }
        public int? Application_Id { get; set; }
        public string FilePath_Text { get; set; }
        public string VariableReplacement_Code { get; set; }
        public string Instance_Name { get; set; }
        public string ConfigType_Code { get; set; }
        public int? Environment_Id { get; set; }
        public string Environment_Name { get; set; }
        public string Template_Instance_Name { get; set; }
        public string TransformType_Code { get; set; }
        public string EditorType_Code { get; set; }
        public YNIndicator Template_Indicator { get; set; }
        public YNIndicator RestrictEnvironment_Indicator { get; set; }
        public YNIndicator Active_Indicator { get; set; }
        /// <summary>
        /// All the LatestVersion fields are nullable, so an instance with no stored version can
        /// still fill this row.
        /// </summary>
        public int? LatestVersion_Version_Number { get; set; }
        /// <summary>
        /// Holds the full content of the latest version, not only its metadata.
        /// </summary>
        public byte[] LatestVersion_File_Bytes { get; set; }
        public string LatestVersion_VersionNotes_Text { get; set; }
        public DateTime? LatestVersion_CreatedOn_Date { get; set; }
        public string LatestVersion_CreatedByUser_Name { get; set; }
        public int? Display_Sequence { get; set; }
    }
}
