/*
 * Holds one row of the ConfigurationFiles table. Each row describes a configuration file: its
 * name, path, description, type and variable replacement codes, a YNIndicator active flag, and
 * optional application and deployable ids.
 */
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ConfigurationFiles".</summary>
    public sealed partial class ConfigurationFiles
    {
        public int ConfigurationFile_Id { get; set; }
        public int? Application_Id { get; set; }
        public int? Deployable_Id { get; set; }
        public string ConfigurationFile_Name { get; set; }
        public string FilePath_Text { get; set; }
        public string Description_Text { get; set; }
        public string ConfigType_Code { get; set; }
        public string VariableReplacement_Code { get; set; }
        public YNIndicator Active_Indicator { get; set; }
    }
}
