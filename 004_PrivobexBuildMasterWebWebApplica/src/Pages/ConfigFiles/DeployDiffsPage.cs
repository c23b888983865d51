/*
 * Renders a popup page that shows the deployment changes for one configuration file instance
 * version in a Monaco editor: a diff editor when ShowDiff is true, otherwise a single-file viewer.
 * The query-string arguments feed two lazily loaded lookups, one for the file's header record and
 * one for the specific instance version. The version record also supplies the application and
 * environment ids that the two security interfaces expose. Both editors are constructed with empty
 * text, and client-side setup is handed to BmDeployDiffsPage_Init with the instance name and the
 * diff flag.
 */
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB.Outputs;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Resources;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;

[CanonicalUrl("/applications/configuration-files/edit/compare-deploy")]
[SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFiles_ViewConfigurationFiles)]
internal sealed class DeployDiffsPage : BuildMasterSimplePage, ISecuredByApplicationShim, ISecuredByEnvironment
{
    /// <summary>
    /// The factory reads ConfigurationFileId, InstanceName and VersionNumber when Value is first
    /// read, not in the constructor, so it sees whatever the properties hold at that moment.
    /// First() throws if the lookup returns no row.
    /// </summary>
    private readonly Lazy<ConfigurationFileVersions_Extended> getConfigVersion;
    private readonly Lazy<ConfigurationFiles_Extended> getConfigFile;

    public DeployDiffsPage()
    {
        // Both lazy values run this query at most once per page instance, and only if the file
        // record is actually requested.
        var getConfigInfo = new Lazy<ConfigurationFiles_GetConfigurationFile>(
            () => DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId, YNIndicator.Yes));

        this.getConfigFile = new Lazy<ConfigurationFiles_Extended>(
            () => getConfigInfo.Value.ConfigurationFiles_Extended.First()
        );
        this.getConfigVersion = new Lazy<ConfigurationFileVersions_Extended>(
            () => DB.ConfigurationFiles_GetConfigurationFileVersion(this.ConfigurationFileId, this.InstanceName, this.VersionNumber).First()
        );
    }

    [QueryStringArgument]
    public int ConfigurationFileId { get; set; }
    [QueryStringArgument]
    public string InstanceName { get; set; }
    [QueryStringArgument]
    public int VersionNumber { get; set; }
    /// <summary>
    /// Optional, so when it is absent it keeps its default of false and the page shows the
    /// single-file viewer.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool ShowDiff { get; set; }
    protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();
        this.IncludeClientResource(WebApplication.Resources.WebResources.Monaco.monacoJs);
    }

    /// <summary>
    /// Reading either id forces the version lookup, and CreateChildControls then reuses the same
    /// cached row rather than querying again.
    /// </summary>
    int? ISecuredByApplicationShim.ApplicationId => this.getConfigVersion.Value.Application_Id;
    int? ISecuredByEnvironment.EnvironmentId => this.getConfigVersion.Value.Environment_Id;

    /// <summary>
    /// Argument names come from nameof, so they always match the QueryStringArgument properties
    /// that the page binds from the URL.
    /// </summary>
    public static string BuildUrl(int configurationFileId, string instanceName, int versionNumber, bool? showDiff = null)
    {
        return HttpArgumentProvider.BuildUrl<DeployDiffsPage>(
            Arg(nameof(ConfigurationFileId), configurationFileId),
            Arg(nameof(InstanceName), instanceName),
            Arg(nameof(VersionNumber), versionNumber),
            Arg(nameof(ShowDiff), showDiff)
        );
    }
    protected override void CreateChildControls()
    {
        var configVersion = this.getConfigVersion.Value;
        var configFileName = AH.CoalesceString(this.getConfigFile.Value.ConfigurationFile_Name, this.getConfigFile.Value.FilePath_Text);
        this.Title = $"Deployment Changes for {configFileName} ({configVersion.Instance_Name})";

        ISimpleControl content;
        if (this.ShowDiff)
        {
            // Both editor variants start with empty text; the page itself never loads file content
            // into them.
            content = new MonacoDiffEditor(string.Empty, string.Empty)
            {
                DarkMode = this.IsDarkModeEnabled,
                FileName = configFileName
            };
        }
        else
        {
            content = new MonacoFileViewer(string.Empty, configFileName)
            {
                DarkMode = this.IsDarkModeEnabled
            };
        }

        var wrapper = new SimpleHtml.Div()
        {
            Class = "flex-content",
            Controls = { content }
        };

        this.MainContent.Add(
            new FlexPopupEditor(
                wrapper,
                new FlexActionButtonContainer(
                    new Privobex.Web.Controls.ButtonLinks.CloseModalButtonLink()
                )
            )
            {
                ID = "compare-config-instances-modal"
            }
        );

        this.HeadContent.Add(
            new RenderJQueryDocReadyDelegator(w =>
            {
                w.Write("BmDeployDiffsPage_Init(");
                // The arguments are serialized as JSON, so the instance name reaches the script as
                // an escaped string literal instead of raw concatenated text.
                PrivobexLib.Util.JavaScript.WriteJson(w, new { instanceName = this.InstanceName, showDiff = this.ShowDiff });
                w.Write(");");
            })
        );
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/configfiles/deploydiffspage.cs.css"));
        this.IncludeClientResource(new Privobex.Web.ClientResources.JavascriptResource("/pages/configfiles/deploydiffspage.cs.js"));
        // The dark-mode stylesheet is added on top of the base stylesheet, not in place of it.
        if (IsDarkModeEnabled) this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/configfiles/deploydiffspage.cs.darkmode.css"));
    }
}
