/*
 * Manages applications and their deployables. It creates, edits, deactivates, reactivates and
 * purges applications, and reads them with their latest executions and pipeline builds. It also
 * keeps deployables, their dependencies and the deployables an application imports. The static DB
 * methods forward their arguments to Context.Default, and each Context method sends them in order
 * to the stored procedure of the same name through Call, Scalar or Rows or their async forms.
 * Several operations have a blocking and an async form over one procedure, so a change to that
 * procedure's parameters affects both. Single-row reads take the first row of a list, yielding
 * null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    /// <summary>
    /// Static creation goes through the async Context method and passes the created and modified
    /// arguments as given; Context merges each pair before the call.
    /// </summary>
    public static Task<int?> Applications_CreateApplicationAsync(string applicationName, string releaseNumberSchemeName, string buildNumberSchemeName, int? applicationGroupId = null,
        string createdByUserName = null, DateTime? createdDate = null, string modifiedByUserName = null, DateTime? modifiedDate = null,
        string applicationDescription = null, string taskConfigurationXml = null, string raftName = null, string notes = null)
        => Context.Default.Applications_CreateApplicationAsync(applicationName, releaseNumberSchemeName, buildNumberSchemeName, applicationGroupId, createdByUserName, createdDate, modifiedByUserName, modifiedDate, applicationDescription, taskConfigurationXml, raftName, notes);
    /// <summary>
    /// A call with only the first four arguments changes just name, description and group, because
    /// the last four default to null.
    /// </summary>
    public static void Applications_EditApplication(int? ApplicationId, string ApplicationName, string ApplicationDescription, int? ApplicationGroupId,
        string releaseNumberSchemeName = null, string buildNumberSchemeName = null, string configuration_Xml = null, string raftName = null)
        => Context.Default.Applications_EditApplication(ApplicationId, ApplicationName, ApplicationDescription, ApplicationGroupId, releaseNumberSchemeName, buildNumberSchemeName, configuration_Xml, raftName);
    public static Task Applications_EditApplicationAsync(int? ApplicationId, string ApplicationName, string ApplicationDescription, int? ApplicationGroupId,
        string releaseNumberSchemeName = null, string buildNumberSchemeName = null, string configuration_Xml = null, string raftName = null)
        => Context.Default.Applications_EditApplicationAsync(ApplicationId, ApplicationName, ApplicationDescription, ApplicationGroupId, releaseNumberSchemeName, buildNumberSchemeName, configuration_Xml, raftName);
    /// <summary>
    /// Deactivation and reactivation take a nullable id and return nothing, so a caller reads the
    /// application back to see its state.
    /// </summary>
    public static void Applications_DeactivateApplication(int? applicationId) => Context.Default.Applications_DeactivateApplication(applicationId);
    public static void Applications_ReactivateApplication(int? applicationId) => Context.Default.Applications_ReactivateApplication(applicationId);
    public static Task Applications_ReactivateApplicationAsync(int? applicationId) => Context.Default.Applications_ReactivateApplicationAsync(applicationId);
    public static void Applications_PurgeApplicationData(int applicationId) => Context.Default.Applications_PurgeApplicationData(applicationId);

    /// <summary>
    /// newName fills the same procedure parameter that Applications_GetApplicationAsync calls
    /// applicationName; both default to null.
    /// </summary>
    public static Applications_Extended Applications_GetApplication(int? applicationId = null, string newName = null) => Context.Default.Applications_GetApplication(applicationId, newName);
    public static Task<Applications_Extended> Applications_GetApplicationAsync(int? applicationId = null, string applicationName = null) => Context.Default.Applications_GetApplicationAsync(applicationId, applicationName);
    /// <summary>
    /// The nullable enum is handed to RowsAsync as it is, while Builds_PromoteBuildAsync sends its
    /// YNIndicator as ToString().
    /// </summary>
    public static Task<List<Applications_Extended>> Applications_GetApplicationsAsync(YNIndicator? active_Indicator = null) => Context.Default.Applications_GetApplicationsAsync(active_Indicator);
    public static List<Applications_LatestEnvironmentExecutions> Applications_GetLatestEnvironmentExecutions(int? applicationId, int? applicationGroupId) => Context.Default.Applications_GetLatestEnvironmentExecutions(applicationId, applicationGroupId);
    public static List<Builds_Extended> Applications_GetLatestPipelineBuilds(int? applicationGroupId) => Context.Default.Applications_GetLatestPipelineBuilds(applicationGroupId);

    /// <summary>
    /// Returns a list even for one id, so callers take its first element and must handle an empty
    /// list.
    /// </summary>
    public static List<Deployables_Extended> Applications_GetDeployable(int? deployableId) => Context.Default.Applications_GetDeployable(deployableId);
    public static List<Deployables_Extended> Applications_GetDeployables(int? applicationId) => Context.Default.Applications_GetDeployables(applicationId);
    public static List<DeployablesImported_Extended> Applications_GetImportedDeployables(int? applicationId) => Context.Default.Applications_GetImportedDeployables(applicationId);
    public static List<DeployableDependencies> Applications_GetDeployableDependencies(int? applicationId, int? deployableId = null) => Context.Default.Applications_GetDeployableDependencies(applicationId, deployableId);
    /// <summary>
    /// Every argument after deployableName defaults to null, and Context then drops all but
    /// originalDeployableId. Only the application, the name and the original id reach the
    /// procedure.
    /// </summary>
    public static int? Applications_CreateOrUpdateDeployable(int? applicationId, string deployableName, string sourceControlPath = null, DateTime? repositoryDateModified = null,
        string repositoryUsername = null, DateTime? repositoryDateChecked = null, int? originalDeployableId = null)
        => Context.Default.Applications_CreateOrUpdateDeployable(applicationId, deployableName, sourceControlPath, repositoryDateModified, repositoryUsername, repositoryDateChecked, originalDeployableId);
    /// <summary>
    /// For example, "3,7" names two deployables that this one depends on.
    /// </summary>
    public static void Applications_SetDeployableDependencies(int? DeployableId, string DependsOn_Deployable_Ids_Xml) => Context.Default.Applications_SetDeployableDependencies(DeployableId, DependsOn_Deployable_Ids_Xml);
    /// <summary>
    /// Adds or removes the import link between deployableId and applicationId; both ids are
    /// nullable and sent as given.
    /// </summary>
    public static void Applications_AddImportedDeployable(int? deployableId, int? applicationId) => Context.Default.Applications_AddImportedDeployable(deployableId, applicationId);
    public static void Applications_DeleteImportedDeployable(int? deployableId, int? applicationId) => Context.Default.Applications_DeleteImportedDeployable(deployableId, applicationId);
    /// <summary>
    /// The three flags choose which kinds of data are purged with the deployable, and
    /// changeScriptGroupName is passed alongside them.
    /// </summary>
    public static void Applications_PurgeDeployableData(int? deployableId, bool includeChangeScripts, bool includeConfigurationFiles, bool includeArtifacts, string changeScriptGroupName)
        => Context.Default.Applications_PurgeDeployableData(deployableId, includeChangeScripts, includeConfigurationFiles, includeArtifacts, changeScriptGroupName);

    partial class Context
    {
        /// <summary>
        /// Creates an application and returns its id; a duplicate name is refused. The user and date
        /// given (modified, else created) are kept as who last changed it and when.
        /// </summary>
        public int? Applications_CreateApplication(string applicationName, string releaseNumberSchemeName, string buildNumberSchemeName, int? applicationGroupId = null,
            string createdByUserName = null, DateTime? createdDate = null, string modifiedByUserName = null, DateTime? modifiedDate = null,
            string applicationDescription = null, string taskConfigurationXml = null, string raftName = null, string notes = null)
            => this.Scalar<int?>("Applications_CreateApplication", applicationName, releaseNumberSchemeName, buildNumberSchemeName, applicationGroupId, modifiedByUserName ?? createdByUserName, modifiedDate ?? createdDate, applicationDescription, taskConfigurationXml, raftName, notes);
        /// <summary>
        /// Uses the same procedure and argument order as the blocking form. Created by u1 at d1
        /// with no modified values sends u1 and d1. A modified user u2 replaces u1 even when
        /// modifiedDate is null, and then d1 is still sent. The user and the date can therefore
        /// come from different pairs.
        /// </summary>
        public Task<int?> Applications_CreateApplicationAsync(string applicationName, string releaseNumberSchemeName, string buildNumberSchemeName, int? applicationGroupId = null,
            string createdByUserName = null, DateTime? createdDate = null, string modifiedByUserName = null, DateTime? modifiedDate = null,
            string applicationDescription = null, string taskConfigurationXml = null, string raftName = null, string notes = null)
            => this.ScalarAsync<int?>("Applications_CreateApplication", applicationName, releaseNumberSchemeName, buildNumberSchemeName, applicationGroupId, modifiedByUserName ?? createdByUserName, modifiedDate ?? createdDate, applicationDescription, taskConfigurationXml, raftName, notes);

        /// <summary>Name, description and group are set as given; a null number scheme, configuration or raft keeps the stored one.</summary>
        public void Applications_EditApplication(int? ApplicationId, string ApplicationName, string ApplicationDescription, int? ApplicationGroupId,
            string releaseNumberSchemeName = null, string buildNumberSchemeName = null, string configuration_Xml = null, string raftName = null)
            => this.Call("Applications_EditApplication", ApplicationId, ApplicationName, ApplicationDescription, ApplicationGroupId, releaseNumberSchemeName, buildNumberSchemeName, configuration_Xml, raftName);
        /// <summary>
        /// Awaitable twin of Applications_EditApplication: the same eight arguments go in the same
        /// order to the same procedure.
        /// </summary>
        public Task Applications_EditApplicationAsync(int? ApplicationId, string ApplicationName, string ApplicationDescription, int? ApplicationGroupId,
            string releaseNumberSchemeName = null, string buildNumberSchemeName = null, string configuration_Xml = null, string raftName = null)
            => this.CallAsync("Applications_EditApplication", ApplicationId, ApplicationName, ApplicationDescription, ApplicationGroupId, releaseNumberSchemeName, buildNumberSchemeName, configuration_Xml, raftName);

        public void Applications_DeactivateApplication(int? applicationId) => this.Call("Applications_DeactivateApplication", applicationId);
        public void Applications_ReactivateApplication(int? applicationId) => this.Call("Applications_ReactivateApplication", applicationId);
        public Task Applications_ReactivateApplicationAsync(int? applicationId) => this.CallAsync("Applications_ReactivateApplication", applicationId);
        /// <summary>
        /// Purge has a blocking and an async form over one procedure, and its id is a plain int,
        /// unlike deactivate and reactivate, which accept null.
        /// </summary>
        public void Applications_PurgeApplicationData(int applicationId) => this.Call("Applications_PurgeApplicationData", applicationId);
        public Task Applications_PurgeApplicationDataAsync(int applicationId) => this.CallAsync("Applications_PurgeApplicationData", applicationId);

        /// <summary>
        /// Rows returns the list and FirstOrDefault picks its first row, so a missing application
        /// gives null.
        /// </summary>
        public Applications_Extended Applications_GetApplication(int? applicationId = null, string newName = null) => this.Rows<Applications_Extended>("Applications_GetApplication", applicationId, newName).FirstOrDefault();
        /// <summary>
        /// Awaits the row list first, because FirstOrDefault applies to the list, not to the Task.
        /// </summary>
        public async Task<Applications_Extended> Applications_GetApplicationAsync(int? applicationId = null, string applicationName = null) => (await this.RowsAsync<Applications_Extended>("Applications_GetApplication", applicationId, applicationName)).FirstOrDefault();
        public Task<List<Applications_Extended>> Applications_GetApplicationsAsync(YNIndicator? active_Indicator = null) => this.RowsAsync<Applications_Extended>("Applications_GetApplications", active_Indicator);
        /// <summary>
        /// Filters by application or by group; both ids are nullable and passed unchanged to the
        /// procedure.
        /// </summary>
        public List<Applications_LatestEnvironmentExecutions> Applications_GetLatestEnvironmentExecutions(int? applicationId, int? applicationGroupId) => this.Rows<Applications_LatestEnvironmentExecutions>("Applications_GetLatestEnvironmentExecutions", applicationId, applicationGroupId);
        /// <summary>
        /// Reads into Builds_Extended rows, filtered only by a nullable group id.
        /// </summary>
        public List<Builds_Extended> Applications_GetLatestPipelineBuilds(int? applicationGroupId) => this.Rows<Builds_Extended>("Applications_GetLatestPipelineBuilds", applicationGroupId);

        public List<Deployables_Extended> Applications_GetDeployable(int? deployableId) => this.Rows<Deployables_Extended>("Applications_GetDeployable", deployableId);
        public List<Deployables_Extended> Applications_GetDeployables(int? applicationId) => this.Rows<Deployables_Extended>("Applications_GetDeployables", applicationId);
        public List<DeployablesImported_Extended> Applications_GetImportedDeployables(int? applicationId) => this.Rows<DeployablesImported_Extended>("Applications_GetImportedDeployables", applicationId);
        public List<DeployableDependencies> Applications_GetDeployableDependencies(int? applicationId, int? deployableId = null) => this.Rows<DeployableDependencies>("Applications_GetDeployableDependencies", applicationId, deployableId);

        /// <summary>
        /// Creates the deployable (no original id) or renames it, and returns its id. The source
        /// control values are not kept: the table holds none of them.
        /// </summary>
        public int? Applications_CreateOrUpdateDeployable(int? applicationId, string deployableName, string sourceControlPath = null, DateTime? repositoryDateModified = null,
            string repositoryUsername = null, DateTime? repositoryDateChecked = null, int? originalDeployableId = null)
            => this.Scalar<int?>("Applications_CreateOrUpdateDeployable", applicationId, deployableName, originalDeployableId);

        /// <param name="DependsOn_Deployable_Ids_Xml">The ids, comma-separated.</param>
        public void Applications_SetDeployableDependencies(int? DeployableId, string DependsOn_Deployable_Ids_Xml) => this.Call("Applications_SetDeployableDependencies", DeployableId, DependsOn_Deployable_Ids_Xml);
        /// <summary>
        /// Add and delete name the import link by the same two ids, so a delete must pass the pair
        /// used when the link was added.
        /// </summary>
        public void Applications_AddImportedDeployable(int? deployableId, int? applicationId) => this.Call("Applications_AddImportedDeployable", deployableId, applicationId);
        public void Applications_DeleteImportedDeployable(int? deployableId, int? applicationId) => this.Call("Applications_DeleteImportedDeployable", deployableId, applicationId);
        /// <summary>
        /// The three flags reach the procedure in the order change scripts, configuration files,
        /// artifacts, followed by the group name.
        /// </summary>
        public void Applications_PurgeDeployableData(int? deployableId, bool includeChangeScripts, bool includeConfigurationFiles, bool includeArtifacts, string changeScriptGroupName)
            => this.Call("Applications_PurgeDeployableData", deployableId, includeChangeScripts, includeConfigurationFiles, includeArtifacts, changeScriptGroupName);
    }
}
