/*
 * Holds one row of the ConfigurationFileInstances table. Each row describes a named instance of a
 * configuration file: an optional environment, an optional template instance, type, transform and
 * editor codes, and three YNIndicator flags.
 */
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ConfigurationFileInstances".</summary>
    public sealed partial class ConfigurationFileInstances
    {
        public int ConfigurationFile_Id { get; set; }
        public string Instance_Name { get; set; }
        public int? Environment_Id { get; set; }
        /// <summary>
        /// Names another instance of the same file. It may be null when the instance has no
        /// template.
        /// </summary>
        public string Template_Instance_Name { get; set; }
        public string ConfigType_Code { get; set; }
        public string TransformType_Code { get; set; }
        public string EditorType_Code { get; set; }
        public YNIndicator Template_Indicator { get; set; }
        public YNIndicator RestrictEnvironment_Indicator { get; set; }
        public YNIndicator Active_Indicator { get; set; }
    }
}
