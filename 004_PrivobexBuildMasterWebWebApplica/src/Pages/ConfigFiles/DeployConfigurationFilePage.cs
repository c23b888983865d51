/*
 * Runs a modal wizard that deploys one configuration file. The query string holds all of its
 * state: each step fills in one more of InstanceName, VersionNumber, ServerId and Path, then
 * redirects back to this same page. CreateChildControlsAsync picks the step by checking which
 * arguments are still empty. The marker "__ahselect" in InstanceName or Path switches from a
 * recent-items pick list to a manual picker. The last step loads the version and server into
 * fields and renders the config text, comparing it with the file already on the server through the
 * agent's file operations. Its Deploy postback then serializes the request, creates a manual
 * execution and closes the modal onto that execution's progress page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Privobex.Agents;
using Privobex.BuildMaster.ConfigurationFiles;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.ManualExecutions;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Variables;
using Privobex.IO;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using static Privobex.BuildMaster.Data.DB;
using static Privobex.BuildMaster.Web.WUtil;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;

/// <summary>
/// A modal page that starts at the URL built by the public BuildUrl, which carries only the
/// configuration file id, so the wizard opens at instance selection.
/// </summary>
[ModalPage(MinimumWidth = 640, MinimumHeight = 480), CanonicalUrl("/configuration-files/deploy")]
internal sealed class DeployConfigurationFilePage : BuildMasterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Required on every request; each URL builder below copies it forward so every later step
    /// still knows which file it is deploying.
    /// </summary>
    [QueryStringArgument]
    public int ConfigurationFileId { get; set; }
    public static string BuildUrl(int configurationFileId) => HttpArgumentProvider.BuildUrl<DeployConfigurationFilePage>(Arg("ConfigurationFileId", configurationFileId));
    /// <summary>
    /// Empty means the instance step is shown, and "__ahselect" means the manual
    /// instance-and-version picker is shown.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    private string InstanceName { get; set; }
    /// <summary>
    /// Passed as is to the version lookup and to the deployment options; a null here comes from a
    /// version selection that did not parse as a number.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    private int? VersionNumber { get; set; }
    /// <summary>
    /// Sets the instance and version but omits ServerId and Path, so choosing an instance always
    /// restarts target selection.
    /// </summary>
    private string BuildUrl(string instanceName, int? versionNumber) => HttpArgumentProvider.BuildUrl<DeployConfigurationFilePage>(Arg("ConfigurationFileId", this.ConfigurationFileId), Arg("InstanceName", instanceName), Arg("VersionNumber", versionNumber));
    /// <summary>
    /// Read only by the final step's permission check and server lookup.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    private int? ServerId { get; set; }
    /// <summary>
    /// The full target path including the file name, or "__ahselect" to show the manual target
    /// form.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    private string Path { get; set; }
    /// <summary>
    /// Carries forward the id, instance and version already chosen and adds the target, so every
    /// earlier choice survives into the final step.
    /// </summary>
    private string BuidUrl(int? serverId, string path) => HttpArgumentProvider.BuildUrl<DeployConfigurationFilePage>(Arg("ConfigurationFileId", this.ConfigurationFileId), Arg("InstanceName", this.InstanceName), Arg("VersionNumber", this.VersionNumber), Arg("ServerId", serverId), Arg("Path", path));

    /// <summary>
    /// Assigned only in the final step; the local functions Deploy and GetConfigurationText read
    /// this field and the server field below, so they work only after that step has set them.
    /// </summary>
    private ConfigurationFileVersions_Extended version;
    private Servers server;

    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();
        // Adds the jstree resource on top of the base page resources.
        this.IncludeClientResource(ControlResources.jstree);
    }

    protected override async Task CreateChildControlsAsync()
    {
        var configFileInfo = ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId);
        // Throws if the id matches no configuration file, so none of the steps below can run
        // without a file row.
        var configFile = configFileInfo.ConfigurationFiles_Extended.FirstOrDefault() ?? throw new ArgumentException("Configuration file not found", nameof(this.ConfigurationFileId));
        // Non-template instances are always kept, while template instances are kept only if they
        // have a latest version. Every kept instance must then pass the deploy permission check
        // for its application and environment.
        var instances = configFileInfo.ConfigurationFileInstances_Extended
            .Where(i => !i.Template_Indicator || i.LatestVersion_Version_Number != null)
            .Where(i => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_DeployConfigurationFiles, null, i.Application_Id, i.Environment_Id))
            .ToList();

        // Nothing left after filtering, whether from missing versions or missing permission, so
        // the page offers only an error and a close button.
        if (instances.Count == 0)
        {
            this.MainContent.Add(
                InfoBox.Error("There are no instances of this configuration file that you're able to deploy. This may mean that you don't have permission to deploy."),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
        else if (string.IsNullOrEmpty(this.InstanceName))
        {
            // Each item links to the next step with that instance's latest version number. The
            // notes text is appended directly after the last-modified text, with no separator.
            var ddlInstances = new PickList2(instances.Select(i => new PickListItem2(this.BuildUrl(i.Instance_Name, i.LatestVersion_Version_Number), i.Instance_Name, $"Last modified {FormatFriendlyUserActionTime(i.LatestVersion_CreatedByUser_Name, i.LatestVersion_CreatedOn_Date)}{i.LatestVersion_VersionNotes_Text}")));

            this.MainContent.Add(
                new CuteInfoBox(
                    headingText: "Let's Deploy an Application Configuration File",
                    bodyText: $"First, select the instance of {configFile.ConfigurationFile_Name ?? configFile.FilePath_Text}  that you'd like to deploy. If you'd like to deploy an older version of the configuration file, click \"Deploy Older Version\" in the bottom left corner of this window.",
                    imageName: "config-file-deploy.svg"),
                ddlInstances,
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(new ButtonLink(this.BuildUrl("__ahselect", null), "Deploy Older Version")
                    {
                        Color = ButtonColor.Gray, Hollow = true
                    }),
                    new CloseModalButtonLink()
                )
                );

        }
        else if (this.InstanceName == "__ahselect")
        {
            this.MainContent.Add(new CuteInfoBox(
                                     headingText: "Select an Instance and Version to Deploy",
                                     bodyText: "Note that the list of versions below will only contain instances that were modified.",
                                     imageName: "template.svg"
                                     )
                );

            // Offers only the instances that survived the filter above, so this picker cannot
            // reach an instance the user may not deploy.
            var ddlInstances = new Select(instances.Select(i => new Option(i.Instance_Name, i.Instance_Name)));
            this.MainContent.Add(new SlimFormField("Instance:", ddlInstances));

            // Versions are sorted newest first, and the lookup maps each version number to the
            // instance names modified in it. Looking up an unknown number gives an empty sequence,
            // not an error.
            var versions = configFileInfo.ConfigurationFileVersions_Combined.OrderByDescending(v => v.Version_Number).ToList();
            var instanceVersions = configFileInfo.ConfigurationFileVersions_ModifiedInstances.ToLookup(i => i.Version_Number, i => i.Instance_Name);

            // Builds one version drop-down per instance, keyed by instance name; Add would throw
            // if two instances shared a name.
            var ddlVersionDic = new Dictionary<string, Select>();
            foreach (var instance in instances)
            {
                ddlVersionDic.Add(instance.Instance_Name, new Select());

                foreach (var version in versions)
                {
                    // A version is listed only if this instance was modified in it. For example,
                    // with versions 3, 2 and 1 where only version 2 touched "Prod", Prod's list
                    // holds just "#2".
                    if (instanceVersions[version.Version_Number].Contains(instance.Instance_Name))
                        ddlVersionDic[instance.Instance_Name].Items.Add(new Option($"#{version.Version_Number}: modified {FormatFriendlyUserActionTime(version.Version_CreatedBy_User_Name, version.Version_CreatedOn_Date, DateTimeFormat.Relative)}", version.Version_Number.ToString()));
                }

                // Each version drop-down is shown only while its own instance is selected in the
                // instance picker.
                this.MainContent.Add(new Hideable(new SlimFormField("Version:", ddlVersionDic[instance.Instance_Name])) { Hideable.ShowIf(ddlInstances, instance.Instance_Name) });

            }

            // On postback, the redirect uses the drop-down of the selected instance; an empty or
            // non-numeric selection fails TryParse and sends a null version.
            this.MainContent.Add(
                new ActionButtonContainer(
                    new PostBackButtonLink("Select Deployment Target »", () => Context.Response.Redirect(this.BuildUrl(ddlInstances.SelectedValue, int.TryParse(ddlVersionDic[ddlInstances.SelectedValue].SelectedValue, out var versionNumber) ? versionNumber : (int?)null))),
                    new CloseModalButtonLink()
                )
            );
        }
        else if (string.IsNullOrEmpty(this.Path))
        {
            // Sorting newest first before grouping makes First() the latest deployment per server
            // and path. For example, S1:/a at 10:00 and 09:00 plus S2:/b at 08:00 give two
            // entries: S1:/a at 10:00 and S2:/b.
            var recentDeployments = ConfigurationFiles_GetConfigurationFileDeployments(configFile.Application_Id, this.ConfigurationFileId, this.InstanceName)
                .OrderByDescending(d => d.DeployedOn_Date)
                .GroupBy(d => (d.Server_Id, d.DeployedTo_Path))
                .Select(d => d.First())
                .ToList();

            // With no deployment history there is nothing to pick from, so the user is sent
            // straight to the manual target form.
            if (recentDeployments.Count == 0)
            {
                Context.Response.Redirect(this.BuidUrl(null, "__ahselect"));
            }

            // Shows at most the ten most recent distinct targets; each link carries that target's
            // server id and path into the final step.
            var ddlDeployments = new PickList2(
                recentDeployments.Take(10).Select(d => new PickListItem2(this.BuidUrl(d.Server_Id, d.DeployedTo_Path), d.Server_Name, $"{d.DeployedTo_Path} (last deployed {d.DeployedOn_Date.FormatUtcDateTime()})"))
            );

            this.MainContent.Add(
                new CuteInfoBox(
                    headingText: "Select a Deployment Target",
                    bodyText: "The list below contains the recent deployment servers/paths for this instance. If you'd like to deploy to a different server or path, click \"Select Other Target\" in the bottom left corner of this window. ",
                    imageName: "add-server.svg"),
                ddlDeployments,
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(new ButtonLink(this.BuidUrl(null, "__ahselect"), "Select Other Target")
                        { Color = ButtonColor.Gray, Solid = false }),
                    new CloseModalButtonLink()
                )
            );
        }
        else if (this.Path == "__ahselect")
        {
            // Lists only servers on which the user may deploy configuration files; the value of
            // each option is the server id as text.
            var ddlServer = new Select2(
                Servers_GetServers(null).Where(s => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_DeployConfigurationFiles, null, null, null, s.Server_Id))
                .Select(s => new Option(s.Server_Name, s.Server_Id.ToString()))
            )
            {
                IsIdRequired = true
            };

            // The directory is required, and the server-side check rejects null or empty input
            // with "Required".
            var txtDirectory = new AhTextInput
            {
                IsIdRequired = true,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = v => string.IsNullOrEmpty(v) ? new ValidationResults(false, "Required") : true
            };

            // The placeholder is the file name from the configured file path and also serves as
            // the default name when the field is left blank.
            var txtFile = new AhTextInput
            {
                Placeholder = PathEx.GetFileName(configFile.FilePath_Text)
            };


            // The document-ready script receives the generated IDs of the server and directory
            // controls, which is why both controls set IsIdRequired.
            this.HeadContent.Add(new RenderJQueryDocReadyDelegator(w => w.Write($"DeployConfigurationFilePage_Init('{ddlServer.ID}','{txtDirectory.ID}');")));

            this.MainContent.Add(
                new CuteInfoBox(
                    headingText: "Enter a Deployment Target",
                    bodyText: "Select the server, directory, and file name that will be deployed. ",
                    imageName: "add-server.svg"),
                new SlimFormField("Deploy to Server:", ddlServer),
                new SlimFormField("Deploy to Directory:", txtDirectory),
                new SlimFormField("Filename create:", txtFile),
                new ActionButtonContainer(
                    new PostBackButtonLink("Preview Deployment » ", () => this.Context.Response.Redirect(this.BuidUrl(int.Parse(ddlServer.SelectedValue), PathEx.Combine(txtDirectory.Value, (txtFile.Value.CoalesceString(txtFile.Placeholder)))))),
                    new CloseModalButtonLink()
                )
            );
        }
        else if (!instances.Any(i => string.Equals(i.Instance_Name, this.InstanceName, StringComparison.OrdinalIgnoreCase))
            || !WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_DeployConfigurationFiles, null, configFile.Application_Id, null, this.ServerId.GetValueOrDefault()))
        {
            this.MainContent.Add(
                InfoBox.Error("You don't have permission to deploy this instance to the selected server."),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
        else
        {
            // First() throws if no matching version or server exists; this is where the fields
            // used by Deploy and GetConfigurationText are set.
            version = ConfigurationFiles_GetConfigurationFileVersion(this.ConfigurationFileId, this.InstanceName, this.VersionNumber).First();
            server = Servers_GetServer(this.ServerId).Servers.First();

            this.MainContent.Add(
                    new CuteInfoBox(
                        headingText: "Ready to Deploy Configuration File",
                        bodyText: "Select the server, directory, and file name that will be deployed. ",
                        imageName: "run-config.svg"),
                    new SlimFormField("Configuration file:", configFile.ConfigurationFile_Name.CoalesceString(configFile.FilePath_Text)),
                    new SlimFormField("Version to deploy:", $"{this.InstanceName} (Modified {FormatFriendlyUserActionTime(version.CreatedBy_User_Name, version.CreatedOn_Date)})"),
                    new SlimFormField("Deploy to server:", server.Server_Name),
                    new SlimFormField("Deploy to path:", this.Path)
                );

            try
            {
                // The directory is listed only when the file exists; otherwise the result is an
                // empty array, so the lookup below yields null and the page treats the file as
                // missing.
                var files = await ServerFileExistsAsync(server.Server_Id, this.Path) ? await GetServerFileSystemInfosAsync(server.Server_Id, PathEx.GetDirectoryName(this.Path), true) : [];
                // Matches the full path ignoring case, so a listing entry that differs only in
                // letter case counts as the existing file.
                var file = files.FirstOrDefault(f => string.Equals(f.FullName, this.Path, StringComparison.OrdinalIgnoreCase));

                // Rendered before the branch, so any errors from rendering fall into the catch
                // below and no preview is shown.
                var newConfigText = await GetConfigurationText();
                if (file == null)
                {
                    // With no existing file, only the new text is exposed to the client, as
                    // getConfigText.
                    this.MainContent.Add(
                       new JavascriptBlock("window.getConfigText = function (instanceName) { return '" + HttpUtility.JavaScriptStringEncode(newConfigText) + "'};"),
                       new SlimFormField(
                           "Existing file:",
                           new InfoBlock($"does not exist on {server.Server_Name}") { Solid = false, BlockType = InfoBlockType.Gray },
                           " ",
                           new A(DeployDiffsPage.BuildUrl(this.ConfigurationFileId, this.InstanceName, version.Version_Number)).ToPopUpLink("[preview file that will be deployed]")
                        )
                   );
                }
                else
                {
                    var bytes = await GetServerFileContentsAsync(server.Server_Id, this.Path);
                    // The bytes are decoded as UTF-8 and compared exactly, so a byte order mark or
                    // different line endings make the two texts count as different.
                    var existingText = Encoding.UTF8.GetString(bytes);

                    if (existingText == newConfigText)
                    {
                        this.MainContent.Add(
                            new SlimFormField(
                                "Existing file:",
                                new InfoBlock("Contents are identical (deployment not recommended)") { Solid = false, BlockType = InfoBlockType.Gray }
                         )
                        );

                    }
                    else
                    {
                        // Both the existing and the new text are encoded as JavaScript string
                        // literals, giving the client the two sides of a diff.
                        this.MainContent.Add(
                            new JavascriptBlock($$"""
                                    window.getConfigText = function (instanceName) { return '{{HttpUtility.JavaScriptStringEncode(existingText)}}'};
                                    window.getNewConfigText = function (instanceName) { return '{{HttpUtility.JavaScriptStringEncode(newConfigText)}}'};
                                    """),
                            new SlimFormField(
                                    "Existing file:",
                                    new InfoBlock($"Last modified {(file as SlimFileInfo)?.LastWriteTimeUtc.FormatUtcDateTime()}") { Solid = false, BlockType = InfoBlockType.Warning },
                                    " ",
                                    new A(DeployDiffsPage.BuildUrl(this.ConfigurationFileId, this.InstanceName, version.Version_Number, true)).ToPopUpLink("[preview changes to file]")
                                )
                            );
                    }
                }

            }
            catch(Exception ex)
            {
                this.MainContent.Add(
                    new SlimFormField(
                        "Existing file:",
                        new InfoBlock("Unable to preview existing file") { Solid = false, Title = ex.Message, BlockType = InfoBlockType.Error }
                    )
                );
            }

            this.MainContent.Add(new ActionButtonContainer(
                                        new PostBackButtonLink("Deploy Configuration File", Deploy),
                                        new CloseModalButtonLink())
            );
        }


        // Each helper opens and disposes its own agent, so one preview can open up to three
        // agents. With incluseFiles false, only directories are kept, and a null path is listed as
        // an empty string.
        static async Task<SlimFileSystemInfo[]> GetServerFileSystemInfosAsync(int serverId, string path, bool incluseFiles)
        {
            using var agent = BuildMasterAgent.Create(serverId);
            var fileOps = agent.GetService<IFileOperationsExecuter>();
            if (fileOps == null)
                return [];


            var files = await fileOps.GetFileSystemInfosAsync(path ?? string.Empty);
            return files.Where(e => incluseFiles || e is SlimDirectoryInfo).ToArray();
        }

        /// <summary>Whether the file is on the server; a file in a folder that does not exist yet is not.</summary>
        static async Task<bool> ServerFileExistsAsync(int serverId, string path)
        {
            using var agent = BuildMasterAgent.Create(serverId);
            var fileOps = agent.GetService<IFileOperationsExecuter>();
            // A server whose agent offers no file operations service is reported as not having the
            // file.
            return fileOps != null && await fileOps.FileExistsAsync(path);
        }

        static async Task<byte[]> GetServerFileContentsAsync(int serverId, string path)
        {
            using var agent = BuildMasterAgent.Create(serverId);
            var fileOps = agent.GetService<IFileOperationsExecuter>();
            // A missing service or a missing file both give an empty array, not an error.
            if (fileOps == null || !await fileOps.FileExistsAsync(path))
                return [];

            return await fileOps.ReadFileBytesAsync(path);
        }

        // Splits Path into the directory and file name the execution expects, and takes the server
        // id and version identity from the fields set in the final step.
        void Deploy()
        {
            string description = "Deploy Configuration File";
            string configuration = Serialization.Persistence.SerializeToPersistedObjectXml(new DeployConfigFileExecution()
            {
                ConfigFileId = version.ConfigurationFile_Id,
                InstanceName = version.Instance_Name,
                Version = version.Version_Number,
                DeployPath = PathEx.GetDirectoryName(this.Path),
                FileName = PathEx.GetFileName(this.Path),
                ServerId = server.Server_Id
            });

            // newId.Value throws if no execution id comes back, so the modal is closed only when a
            // new execution exists.
            int? newId = Executions_CreateManualExecution(
                description,
                configuration,
                BuildMasterConfig.Service.HighAvailabilityMode,
                null);

            // Closes the modal onto the execution's progress page, passing the application's
            // configuration file overview page as the URL to return to; Application_Id.Value
            // throws if the file has no application.
            this.CloseModalWindow(
                ExecutionInProgressPage.BuildUrl(newId.Value, ConfigurationFileOverviewPage.BuildUrl(configFile.Application_Id.Value))
            );
        }

        // Renders the file text for the chosen instance and version, collecting every logged
        // message at Error level or above and throwing them joined with "; " in place of returning
        // partial text.
        async Task<string> GetConfigurationText()
        {
            var errors = new List<string>();

            ConfigurationFileDeployer service = new ConfigurationFileDeployer(
                new ConfigurationFileDeploymentOptions
                {
                    ConfigurationFileId = this.ConfigurationFileId,
                    InstanceName = this.InstanceName,
                    VersionNumber = this.VersionNumber,
                    VariableReplacementCode = configFile.VariableReplacement_Code
                }
            );

            service.MessageLogged += (s, e) =>
            {
                if (e.Level >= MessageLevel.Error)
                    errors.Add(e.Message);

            };

            var text = new StringWriter();

            // The context is built from the version's application and environment; the application
            // group is null when the cache has no entry for that application.
            int? applicationId = version.Application_Id;
            var context = new SimpleBuildMasterContext(
                ApplicationCache.GetApplication(version.Application_Id)?.ApplicationGroup_Id,
                applicationId,
                environmentId: version.Environment_Id
            );

            await service.WriteAsync(
                context,
                new BuildMasterVariableEvaluationContext(context),
                text
            );

            if (errors.Count > 0)
                throw new InvalidOperationException(string.Join("; ", errors));

            return text.ToString();
        }


    }

    protected override void AddSideBySideResources()
    {
        // Loads the page's own script as a side-by-side resource.
        this.IncludeClientResource(new JavascriptResource("/pages/configfiles/deployconfigurationfilepage.js"));
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
