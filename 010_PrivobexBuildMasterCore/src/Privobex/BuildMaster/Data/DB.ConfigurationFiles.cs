/*
 * Reads and maintains configuration files, their instances, versions and deployment records.
 * Simple reads and writes pass a procedure name and positional arguments to Rows, Scalar, Call or
 * their async forms. The two file queries instead read four result sets through Sets, in a fixed
 * order, into the Outputs classes. YNIndicator? flags go through unconverted, and string file
 * contents are turned into UTF-8 bytes before they are sent. Each static DB method forwards to
 * Context.Default, whose async overloads sometimes take fewer parameters than the sync ones or
 * list them in a different order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    /// <summary>
    /// The three flags default to null and go through unconverted. All four lists of the result are
    /// built with ToList, so none of them is null.
    /// </summary>
    public static Outputs.ConfigurationFiles_GetConfigurationFile ConfigurationFiles_GetConfigurationFile(int? configurationFileId, YNIndicator? includeText = null, YNIndicator? forUpdate = null, YNIndicator? includeInstances = null)
        => Context.Default.ConfigurationFiles_GetConfigurationFile(configurationFileId, includeText, forUpdate, includeInstances);
    /// <summary>
    /// deployableId comes last, after the three flags, both here and in the procedure call.
    /// </summary>
    public static Outputs.ConfigurationFiles_GetConfigurationFiles ConfigurationFiles_GetConfigurationFiles(int? applicationId, YNIndicator? includeInactive = null, YNIndicator? includeInstances = null, YNIndicator? includeVersions = null, int? deployableId = null)
        => Context.Default.ConfigurationFiles_GetConfigurationFiles(applicationId, includeInactive, includeInstances, includeVersions, deployableId);
    /// <summary>
    /// Only applicationId can be set through the async path; the other four arguments go to the
    /// procedure as null, the same as the sync call with its defaults.
    /// </summary>
    public static Task<Outputs.ConfigurationFiles_GetConfigurationFiles> ConfigurationFiles_GetConfigurationFilesAsync(int? applicationId) => Context.Default.ConfigurationFiles_GetConfigurationFilesAsync(applicationId);
    /// <summary>
    /// A null activeOnly goes to the procedure as null.
    /// </summary>
    public static List<ConfigurationFileInstances_Extended> ConfigurationFiles_GetConfigurationFileInstances(int? applicationId, YNIndicator? activeOnly = null) => Context.Default.ConfigurationFiles_GetConfigurationFileInstances(applicationId, activeOnly);
    /// <summary>
    /// Returns a List rather than one row; no FirstOrDefault is applied to the rows for this file,
    /// instance and version number.
    /// </summary>
    public static List<ConfigurationFileVersions_Extended> ConfigurationFiles_GetConfigurationFileVersion(int? configurationFileId, string instanceName, int? versionNumber) => Context.Default.ConfigurationFiles_GetConfigurationFileVersion(configurationFileId, instanceName, versionNumber);
    /// <summary>
    /// instanceName, serverId and count are optional filters passed by position after the two ids.
    /// </summary>
    public static List<ConfigurationFileDeployments_Extended> ConfigurationFiles_GetConfigurationFileDeployments(int? applicationId, int? configurationFileId, string instanceName = null, int? serverId = null, int? count = null)
        => Context.Default.ConfigurationFiles_GetConfigurationFileDeployments(applicationId, configurationFileId, instanceName, serverId, count);
    /// <summary>
    /// The sync create takes filePath before configurationFileName, matching the procedure's
    /// argument order. The Context method then appends nulls for configType and processingType.
    /// </summary>
    public static int? ConfigurationFiles_CreateConfigurationFile(int? applicationId, string filePath, string configurationFileName, string description) => Context.Default.ConfigurationFiles_CreateConfigurationFile(applicationId, filePath, configurationFileName, description);
    /// <summary>
    /// The async create lists configurationFileName first and filePath second, but the Context
    /// method still sends filePath before the name. Called with applicationId 3 and name
    /// "web.config", it reaches the procedure as 3, null, "web.config", null, null, null.
    /// </summary>
    public static Task<int?> ConfigurationFiles_CreateConfigurationFileAsync(int? applicationId, string configurationFileName, string filePath = null, string description = null, string configType = null, string processingType = null)
        => Context.Default.ConfigurationFiles_CreateConfigurationFileAsync(applicationId, configurationFileName, filePath, description, configType, processingType);
    /// <summary>
    /// Seven values passed by position; the sync and async Context forms send them in the same
    /// order.
    /// </summary>
    public static void ConfigurationFiles_UpdateConfigurationFile(int? configurationFileId, YNIndicator? active, string configurationFileName, string filePath, string description, string configType, string processingType)
        => Context.Default.ConfigurationFiles_UpdateConfigurationFile(configurationFileId, active, configurationFileName, filePath, description, configType, processingType);
    /// <summary>
    /// fileContents is a string here. The Context method turns it into UTF-8 bytes, so "a=1"
    /// becomes 3 bytes, and a null string stays null instead of becoming an empty byte array.
    /// </summary>
    public static Task ConfigurationFiles_CreateConfigurationFileInstanceAsync(int? configurationFileId, string instanceName, int? environmentId, YNIndicator? template = null, string templateInstanceName = null, string templateFormat = null, string configType = null, YNIndicator? restrictConfigToEnvironment = null, string fileContents = null)
        => Context.Default.ConfigurationFiles_CreateConfigurationFileInstanceAsync(configurationFileId, instanceName, environmentId, template, templateInstanceName, templateFormat, configType, restrictConfigToEnvironment, fileContents);
    /// <summary>
    /// Only the instance's settings are passed; no contents, template flag or restriction flag.
    /// </summary>
    public static Task ConfigurationFiles_UpdateConfigurationFileInstanceAsync(int? configurationFileId, string instanceName, int? environmentId, YNIndicator? active, string templateInstanceName, string templateFormat, string configType)
        => Context.Default.ConfigurationFiles_UpdateConfigurationFileInstanceAsync(configurationFileId, instanceName, environmentId, active, templateInstanceName, templateFormat, configType);
    /// <summary>
    /// versionsXml carries file bytes base64-encoded inside the XML, unlike instance creation,
    /// which sends raw UTF-8 bytes as a separate argument.
    /// </summary>
    public static void ConfigurationFiles_CreateConfigurationFileVersions(int? configurationFileId, string versionsXml, string releaseNumbers = null) => Context.Default.ConfigurationFiles_CreateConfigurationFileVersions(configurationFileId, versionsXml, releaseNumbers);
    /// <summary>
    /// Seven positional values, ending with deployedToPath; no date is passed from this side.
    /// </summary>
    public static Task ConfigurationFiles_RecordDeploymentAsync(int? configurationFileId, string instanceName, int? versionNumber, int? executionId, int? serverId, int? environmentId, string deployedToPath)
        => Context.Default.ConfigurationFiles_RecordDeploymentAsync(configurationFileId, instanceName, versionNumber, executionId, serverId, environmentId, deployedToPath);
    public static void ConfigurationFiles_PurgeConfigurationFile(int? configurationFileId) => Context.Default.ConfigurationFiles_PurgeConfigurationFile(configurationFileId);
    /// <summary>
    /// A null purgeVersions goes through as null; the Context summary names only Yes as the value
    /// that removes the versions.
    /// </summary>
    public static void ConfigurationFiles_PurgeConfigurationFileInstance(int? configurationFileId, string instanceName, YNIndicator? purgeVersions) => Context.Default.ConfigurationFiles_PurgeConfigurationFileInstance(configurationFileId, instanceName, purgeVersions);

    partial class Outputs
    {
        /// <summary>The file (one row, or none), its instances, its version numbers and the instances each version changed.</summary>
        public sealed class ConfigurationFiles_GetConfigurationFile
        {
            /// <summary>
            /// Each property is filled from one result set, and the properties are read in the
            /// order they are declared here.
            /// </summary>
            public List<ConfigurationFiles_Extended> ConfigurationFiles_Extended { get; init; }
            public List<ConfigurationFileInstances_Extended> ConfigurationFileInstances_Extended { get; init; }
            public List<ConfigurationFileVersions_Combined> ConfigurationFileVersions_Combined { get; init; }
            public List<ConfigurationFileVersions_ModifiedInstances> ConfigurationFileVersions_ModifiedInstances { get; init; }
        }

        /// <summary>The files, with the instances and versions of all of them.</summary>
        public sealed class ConfigurationFiles_GetConfigurationFiles
        {
            /// <summary>
            /// The same four lists as the single-file output, but the first may hold many files.
            /// The two classes are distinct types, so one cannot be assigned to the other.
            /// </summary>
            public List<ConfigurationFiles_Extended> ConfigurationFiles_Extended { get; init; }
            public List<ConfigurationFileInstances_Extended> ConfigurationFileInstances_Extended { get; init; }
            public List<ConfigurationFileVersions_Combined> ConfigurationFileVersions_Combined { get; init; }
            public List<ConfigurationFileVersions_ModifiedInstances> ConfigurationFileVersions_ModifiedInstances { get; init; }
        }
    }

    partial class Context
    {
        /// <summary>The instances carry their latest text unless includeText is No.</summary>
        public Outputs.ConfigurationFiles_GetConfigurationFile ConfigurationFiles_GetConfigurationFile(int? configurationFileId, YNIndicator? includeText = null, YNIndicator? forUpdate = null, YNIndicator? includeInstances = null)
        {
            // Sets returns a StrongDataReader over the procedure's result sets. The four Read
            // calls below take them in sequence, so their order has to match the order the
            // procedure returns them in.
            var sets = this.Sets("ConfigurationFiles_GetConfigurationFile", configurationFileId, includeText, forUpdate, includeInstances);
            // ToList turns each set into a list before the next Read moves on.
            return new Outputs.ConfigurationFiles_GetConfigurationFile
            {
                ConfigurationFiles_Extended = sets.Read<ConfigurationFiles_Extended>().ToList(),
                ConfigurationFileInstances_Extended = sets.Read<ConfigurationFileInstances_Extended>().ToList(),
                ConfigurationFileVersions_Combined = sets.Read<ConfigurationFileVersions_Combined>().ToList(),
                ConfigurationFileVersions_ModifiedInstances = sets.Read<ConfigurationFileVersions_ModifiedInstances>().ToList()
            };
        }

        /// <summary>The application's files (all files without one); inactive files are left out when includeInactive is No.</summary>
        public Outputs.ConfigurationFiles_GetConfigurationFiles ConfigurationFiles_GetConfigurationFiles(int? applicationId, YNIndicator? includeInactive = null, YNIndicator? includeInstances = null, YNIndicator? includeVersions = null, int? deployableId = null)
            => ReadConfigurationFiles(this.Sets("ConfigurationFiles_GetConfigurationFiles", applicationId, includeInactive, includeInstances, includeVersions, deployableId));
        /// <summary>
        /// Awaits SetsAsync and then reads the sets synchronously in ReadConfigurationFiles. The
        /// four nulls fill the flag and deployable positions that the async form does not take.
        /// </summary>
        public async Task<Outputs.ConfigurationFiles_GetConfigurationFiles> ConfigurationFiles_GetConfigurationFilesAsync(int? applicationId)
            => ReadConfigurationFiles(await this.SetsAsync("ConfigurationFiles_GetConfigurationFiles", applicationId, null, null, null, null));

        /// <summary>
        /// Shared by the sync and async file-list queries so that their reading order is kept in
        /// one place; the single-file query reads its sets inline in the same order.
        /// </summary>
        private static Outputs.ConfigurationFiles_GetConfigurationFiles ReadConfigurationFiles(StrongDataReader sets) => new()
        {
            ConfigurationFiles_Extended = sets.Read<ConfigurationFiles_Extended>().ToList(),
            ConfigurationFileInstances_Extended = sets.Read<ConfigurationFileInstances_Extended>().ToList(),
            ConfigurationFileVersions_Combined = sets.Read<ConfigurationFileVersions_Combined>().ToList(),
            ConfigurationFileVersions_ModifiedInstances = sets.Read<ConfigurationFileVersions_ModifiedInstances>().ToList()
        };

        /// <summary>
        /// activeOnly is passed as is, so null reaches the procedure as null.
        /// </summary>
        public List<ConfigurationFileInstances_Extended> ConfigurationFiles_GetConfigurationFileInstances(int? applicationId, YNIndicator? activeOnly = null)
            => this.Rows<ConfigurationFileInstances_Extended>("ConfigurationFiles_GetConfigurationFileInstances", applicationId, activeOnly);
        /// <summary>
        /// Three positional arguments; the instance is named by a string, not an id.
        /// </summary>
        public List<ConfigurationFileVersions_Extended> ConfigurationFiles_GetConfigurationFileVersion(int? configurationFileId, string instanceName, int? versionNumber)
            => this.Rows<ConfigurationFileVersions_Extended>("ConfigurationFiles_GetConfigurationFileVersion", configurationFileId, instanceName, versionNumber);
        /// <summary>Newest first.</summary>
        public List<ConfigurationFileDeployments_Extended> ConfigurationFiles_GetConfigurationFileDeployments(int? applicationId, int? configurationFileId, string instanceName = null, int? serverId = null, int? count = null)
            => this.Rows<ConfigurationFileDeployments_Extended>("ConfigurationFiles_GetConfigurationFileDeployments", applicationId, configurationFileId, instanceName, serverId, count);

        /// <summary>
        /// Returns the new file's id as int? from Scalar. The two trailing nulls fill configType
        /// and processingType, which the sync form does not take.
        /// </summary>
        public int? ConfigurationFiles_CreateConfigurationFile(int? applicationId, string filePath, string configurationFileName, string description)
            => this.Scalar<int?>("ConfigurationFiles_CreateConfigurationFile", applicationId, filePath, configurationFileName, description, null, null);
        /// <summary>A file without a path takes its name as the path.</summary>
        public Task<int?> ConfigurationFiles_CreateConfigurationFileAsync(int? applicationId, string configurationFileName, string filePath = null, string description = null, string configType = null, string processingType = null)
            => this.ScalarAsync<int?>("ConfigurationFiles_CreateConfigurationFile", applicationId, filePath, configurationFileName, description, configType, processingType);
        /// <summary>
        /// The sync and async updates pass identical positional lists to the same procedure.
        /// </summary>
        public void ConfigurationFiles_UpdateConfigurationFile(int? configurationFileId, YNIndicator? active, string configurationFileName, string filePath, string description, string configType, string processingType)
            => this.Call("ConfigurationFiles_UpdateConfigurationFile", configurationFileId, active, configurationFileName, filePath, description, configType, processingType);
        public Task ConfigurationFiles_UpdateConfigurationFileAsync(int? configurationFileId, YNIndicator? active, string configurationFileName, string filePath, string description, string configType, string processingType)
            => this.CallAsync("ConfigurationFiles_UpdateConfigurationFile", configurationFileId, active, configurationFileName, filePath, description, configType, processingType);

        /// <summary>Given contents become the new instance's first version.</summary>
        public Task ConfigurationFiles_CreateConfigurationFileInstanceAsync(int? configurationFileId, string instanceName, int? environmentId, YNIndicator? template = null, string templateInstanceName = null, string templateFormat = null, string configType = null, YNIndicator? restrictConfigToEnvironment = null, string fileContents = null)
            => this.CallAsync("ConfigurationFiles_CreateConfigurationFileInstance", configurationFileId, instanceName, environmentId, template, templateInstanceName, templateFormat, configType, restrictConfigToEnvironment,
                fileContents is null ? null : Encoding.UTF8.GetBytes(fileContents));
        /// <summary>
        /// Instance settings only; compare the create above, which also takes template, restriction
        /// and contents.
        /// </summary>
        public Task ConfigurationFiles_UpdateConfigurationFileInstanceAsync(int? configurationFileId, string instanceName, int? environmentId, YNIndicator? active, string templateInstanceName, string templateFormat, string configType)
            => this.CallAsync("ConfigurationFiles_UpdateConfigurationFileInstance", configurationFileId, instanceName, environmentId, active, templateInstanceName, templateFormat, configType);

        /// <summary>
        /// Stores one new version number for the instances in versionsXml
        /// (<c>&lt;ConfigFiles&gt;&lt;Version Instance_Name VersionNotes_Text File_Bytes(base64)/&gt;…</c>) and sets the
        /// releases (comma-separated release numbers) to use it.
        /// </summary>
        public void ConfigurationFiles_CreateConfigurationFileVersions(int? configurationFileId, string versionsXml, string releaseNumbers = null)
            => this.Call("ConfigurationFiles_CreateConfigurationFileVersions", configurationFileId, versionsXml, releaseNumbers);
        /// <summary>Adds a deployment of the version to the file's deployment history, dated now.</summary>
        public Task ConfigurationFiles_RecordDeploymentAsync(int? configurationFileId, string instanceName, int? versionNumber, int? executionId, int? serverId, int? environmentId, string deployedToPath)
            => this.CallAsync("ConfigurationFiles_RecordDeployment", configurationFileId, instanceName, versionNumber, executionId, serverId, environmentId, deployedToPath);
        /// <summary>
        /// Takes only the file id; the instance-level purge below is the one that offers a choice
        /// between removing and deactivating.
        /// </summary>
        public void ConfigurationFiles_PurgeConfigurationFile(int? configurationFileId) => this.Call("ConfigurationFiles_PurgeConfigurationFile", configurationFileId);
        /// <summary>purgeVersions Yes removes the instance with its versions; otherwise it is deactivated.</summary>
        public void ConfigurationFiles_PurgeConfigurationFileInstance(int? configurationFileId, string instanceName, YNIndicator? purgeVersions)
            => this.Call("ConfigurationFiles_PurgeConfigurationFileInstance", configurationFileId, instanceName, purgeVersions);
    }
}
