/*
 * Ties a release to a configuration file and to one version number of that file.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "ReleaseConfigurationFiles".</summary>
    public sealed partial class ReleaseConfigurationFiles
    {
        public int Release_Id { get; set; }
        public int ConfigurationFile_Id { get; set; }
        public int Version_Number { get; set; }
    }
}
