/*
 * Holds one row of the ConfigurationFileVersions_ModifiedInstances view: a file id, a version
 * number and an instance name.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "ConfigurationFileVersions_ModifiedInstances".</summary>
    public sealed partial class ConfigurationFileVersions_ModifiedInstances
    {
        public int ConfigurationFile_Id { get; set; }
        public int Version_Number { get; set; }
        public string Instance_Name { get; set; }
    }
}
