/*
 * Builds the configuration file list for one application, with create buttons chosen by an
 * optional type code and a Knockout container whose client script fetches rows through the
 * GetConfigFiles Ajax method. GetConfigFiles checks view rights, loads files with their instances,
 * versions and modified instances, filters them by the same type code, and projects each file into
 * a ConfigFileInfo. The lower-case members of ConfigFileInfo and ConfigFileInstanceInfo form the
 * data returned to the client. Every permission check goes through WebUserContext, per application
 * and, where given, per environment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;

/// <summary>
/// Page element that holds the action buttons and the Knockout host for the list; the rows are
/// produced by GetConfigFiles.
/// </summary>
internal sealed class ConfigFileList : Element
{
    public ConfigFileList(int applicationId, string? configurationFileConfigTypeCode = null) : base("uninclused")
    {
        this.ConfigurationFileConfigTypeCode = configurationFileConfigTypeCode.NullIf(string.Empty);

        this.ApplicationId = applicationId;

        // Computed once, then used both to hide the whole button container and as the canCreate
        // flag passed to the client script.
        var canCreate = CanCreate(applicationId);

        // At most one button is visible: a null code shows the application file button, "D" the
        // Docker run button and "C" the Docker compose button. Any other code shows none.
        var actionButtons = new ActionButtonContainer(
            new ButtonLink(CreateConfigurationFilePage.BuildUrl(applicationId), "Create Application Configuration File")
            {
                Visible = this.ConfigurationFileConfigTypeCode == null,
                Hollow = true
            }.ToModalLink(),
            new ButtonLink(CreateDockerRunConfigurationPage.BuildUrl(applicationId), "Create Docker Run Config")
            {
                Visible = this.ConfigurationFileConfigTypeCode == "D",
                Hollow = true
            }.ToModalLink(),
            new ButtonLink(CreateDockerComposeFilePage.BuildUrl(applicationId), "Create Docker Compose File")
            {
                Visible = this.ConfigurationFileConfigTypeCode == "C",
                Hollow = true
            }.ToModalLink()
        )
        {
            Visible = canCreate,
        };
        actionButtons.Classes.Add("extra-margin");

        // The client receives the same type code as a filter and calls ajaxUrl. The cast to
        // Func<int, bool, string?, object> picks the delegate type for GetConfigFiles, whose
        // parameters are applicationId, includeInactive and the type code.
        AhControls.Add(
            this.Controls,
            actionButtons,
            new KnockoutContainer(this.GetType())
            {
                EntryPoint = "BmConfigFileList_Init",
                GetInputArguments = container =>
                    new
                    {
                        applicationId = applicationId,
                        ajaxUrl = Ajax.GetUrl((Func<int, bool, string?, object>)GetConfigFiles),
                        configFileUrl = CreateConfigurationFilePage.BuildUrl(applicationId),
                        containerId = container.ID,
                        filterConfigurationFileConfigTypeCode = this.ConfigurationFileConfigTypeCode,
                        canCreate = canCreate,
                        canViewConfigurationFileDeployments = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_ViewConfigurationFiles)
                    }
            }
        );
    }

    public int ApplicationId { get; }
    public string? ConfigurationFileConfigTypeCode { get; set; }

    /// <summary>
    /// True when the user may manage configuration files in at least one environment of the
    /// application. Any stops at the first true result, and an empty environment list gives false.
    /// </summary>
    private static bool CanCreate(int applicationId) => DB.Environments_GetEnvironments().Select(e => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles, applicationId: applicationId, environmentId: e.Environment_Id)).Any(t => t);

    protected override IEnumerable<ClientResource> GetClientResources()
    {
        yield return PrivobexLibWebCR.inedojq_frameddialog;
    }

    [AjaxMethod]
    private static object GetConfigFiles(int applicationId, bool includeInactive, string? configurationFileConfigTypeCode)
    {
        // Access is allowed with view rights at application level or in any single environment.
        // Otherwise UnauthorizedAccessException is thrown before any files are loaded.
        if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_ViewConfigurationFiles, applicationId: applicationId)
            && !DB.Environments_GetEnvironments().Any(e => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_ViewConfigurationFiles, applicationId: applicationId, environmentId: e.Environment_Id)))
            throw new UnauthorizedAccessException();

        var configFiles = DB.ConfigurationFiles_GetConfigurationFiles(applicationId, true, true, true);
        var configFilesExtended = configFiles.ConfigurationFiles_Extended;

        configurationFileConfigTypeCode = configurationFileConfigTypeCode.NullIf(string.Empty);

        return new
        {
            inactiveConfigFileCount = configFilesExtended.Count(c => !c.Active_Indicator),
            configFiles = from c in configFilesExtended
                          where (includeInactive || c.Active_Indicator)
                            && (c.ConfigType_Code == null
                                || (configurationFileConfigTypeCode == null && c.ConfigType_Code != "D" && c.ConfigType_Code != "C")
                                || (configurationFileConfigTypeCode == "D" && c.ConfigType_Code == "D")
                                || (configurationFileConfigTypeCode == "C" && c.ConfigType_Code == "C"))
                          join i in configFiles.ConfigurationFileInstances_Extended on c.ConfigurationFile_Id equals i.ConfigurationFile_Id into fileInstances
                          join v in configFiles.ConfigurationFileVersions_Combined on c.ConfigurationFile_Id equals v.ConfigurationFile_Id into fileVersions
                          join m in configFiles.ConfigurationFileVersions_ModifiedInstances on c.ConfigurationFile_Id equals m.ConfigurationFile_Id into modifiedInstances
                          orderby c.Active_Indicator descending, c.ConfigurationFile_Name ?? c.FilePath_Text
                          where c.ConfigType_Code != null
                            || configurationFileConfigTypeCode == null
                            || (configurationFileConfigTypeCode == "D" && fileInstances.Any(fi => fi.EditorType_Code == "C"))
                          select new ConfigFileInfo(c, fileInstances, fileVersions, modifiedInstances)
        };
    }

    /// <summary>
    /// With no Execution_Id the deployment was manual, giving text such as "Prod - Manually by …,
    /// &lt;date&gt;". Otherwise the release and build are named, as in "Prod - R1 Build 5,
    /// &lt;date&gt;".
    /// </summary>
    private static string GetDeploymentText(ConfigurationFileDeployments_Extended deployment)
    {
        string via;
        if (deployment.Execution_Id == null)
            via = "Manually" + PrivobexLib.Util.ConcatNE(" by ", deployment.DeployedBy_User_Name);
        else
            via = deployment.Release_Name + " Build " + deployment.Build_Number;

        return deployment.Environment_Name + " - " + via + ", " + WUtil.FormatUtcDateTime(deployment.DeployedOn_Date);
    }

    /// <summary>
    /// Row shape returned to the client for one configuration file.
    /// </summary>
    private sealed class ConfigFileInfo
    {
        private int applicationId;

        public ConfigFileInfo(ConfigurationFiles_Extended configFile, IEnumerable<ConfigurationFileInstances_Extended> instances, IEnumerable<ConfigurationFileVersions_Combined> versions, IEnumerable<ConfigurationFileVersions_ModifiedInstances> modifiedInstances)
        {
            this.id = configFile.ConfigurationFile_Id;
            this.name = configFile.ConfigurationFile_Name ?? configFile.FilePath_Text;
            this.description = configFile.Description_Text;
            this.active = configFile.Active_Indicator;
            // Assumes every listed file has an application id. A null one makes Value throw
            // InvalidOperationException.
            this.applicationId = configFile.Application_Id.Value;
            this.deployedDate = configFile.LatestDeployment_DeployedOn_Date.FormatUtcDateTime();
            this.deployedServer = configFile.LatestDeployment_Server_Name;

            // Maps instance names to environments case-insensitively, inactive instances included,
            // for the version links below. Two names differing only in case make ToDictionary
            // throw ArgumentException.
            var instanceIds = instances.ToDictionary(i => i.Instance_Name, i => i.Environment_Id, StringComparer.OrdinalIgnoreCase);

            // Keeps only active instances. Non-templates sort before templates because false
            // orders before true, then by display sequence and then by name.
            this.instances = instances
                .Where(i => i.Active_Indicator)
                .OrderBy(i => i.Template_Indicator)
                .ThenBy(i => i.Display_Sequence)
                .ThenBy(i => i.Instance_Name)
                .Select(i => new ConfigFileInstanceInfo(i))
                .ToArray();

            // Pairs each version with its modified-instance rows by version number and keeps the
            // five newest. A compare link is built only when the version number is above 1 and the
            // user may view in that instance's environment. For example, "web" changed in version
            // 3 links v2 to v3 of "web". A name missing from instanceIds gets the default
            // environment value.
            this.versions = versions
                .GroupJoin(
                    modifiedInstances,
                    v => v.Version_Number,
                    i => i.Version_Number,
                    (v, versionChanges) => new { v, versionChanges }
                 )
                .OrderByDescending(a => a.v.Version_Number)
                .Select(
                    a => new
                    {
                        versionNumber = a.v.Version_Number,
                        instanceChanges = a.versionChanges.OrderBy(i => i.Instance_Name).Select(i => new { i, environmentId = instanceIds.GetValueOrDefault(i.Instance_Name) }).Select(x => new { x, canView = a.v.Version_Number > 1 && WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_ViewConfigurationFiles, applicationId: configFile.Application_Id, environmentId: x.environmentId) }).Select(x => new { name = x.x.i.Instance_Name, url = x.canView ? CompareConfigurationFileVersionsPage.BuildUrl(a.v.ConfigurationFile_Id, x.x.i.Instance_Name, x.x.i.Version_Number - 1, x.x.i.Instance_Name, x.x.i.Version_Number) : null }),
                        createDate = a.v.Version_CreatedOn_Date.FormatUtcDateTime(DateTimeFormat.DateAndMinutes),
                        createdBy = a.v.Version_CreatedBy_User_Name
                    }
                ).Take(5).ToArray();
        }

        public int id { get; }
        public string name { get; }
        public string? description { get; }
        public bool active { get; }
        public string? deployedDate { get; }
        public string? deployedServer { get; }
        public string editUrl => EditConfigurationFilePage.BuildUrl(this.id);
        public string deployUrl => DeployConfigurationFilePage.BuildUrl(this.id);
        public string historyUrl => ConfigurationFileDeploymentHistoryPage.BuildUrl(this.applicationId, configurationFileId: this.id);
        /// <summary>
        /// Falls back to "#" when no active instance can be viewed.
        /// </summary>
        public string versionsUrl => this.instances.Any(i => i.CanView()) ? AllConfigurationFileVersionsPage.BuildUrl(this.applicationId, this.id) : "#";
        public string restoreUrl => RestoreConfigurationFilePage.BuildUrl(this.id);
        public ConfigFileInstanceInfo[] instances { get; }
        public Array versions { get; }
        /// <summary>
        /// Edit is allowed with manage rights in any active instance's environment, or, for a file
        /// with no active instances, when CanCreate holds for the application. Deploy needs deploy
        /// rights on at least one active instance, so it is false when none are active.
        /// </summary>
        public object permissions => new
        {
            canEdit = this.instances.Any(i => i.CanEdit()) || (this.instances.Length == 0 && CanCreate(this.applicationId)),
            canDeploy = this.instances.Any(i => i.CanDeploy())
        };
    }

    /// <summary>
    /// Wraps one instance row. The three checks test view, manage and deploy rights in that
    /// instance's application and environment.
    /// </summary>
    private sealed class ConfigFileInstanceInfo(ConfigurationFileInstances_Extended i)
    {
        public string name => i.Instance_Name;
        public bool isTemplate => i.Template_Indicator;

        public bool CanView() => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_ViewConfigurationFiles, applicationId: i.Application_Id, environmentId: i.Environment_Id);
        public bool CanEdit() => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles, applicationId: i.Application_Id, environmentId: i.Environment_Id);
        public bool CanDeploy() => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_DeployConfigurationFiles, applicationId: i.Application_Id, environmentId: i.Environment_Id);
    }
}
