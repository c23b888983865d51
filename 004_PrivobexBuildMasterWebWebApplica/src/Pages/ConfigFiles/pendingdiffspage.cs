/*
 * Shows a popup diff that compares one stored version of a configuration file instance with empty
 * text. The file id, instance name and version number come from the query string. The constructor
 * only builds lazy loaders, so no database call runs until a value is first read, and by then the
 * query-string properties have been set. The security interfaces and CreateChildControls then
 * share the cached file and version rows. CreateChildControls places a Monaco diff editor in a
 * flex popup and emits a document-ready call to BmPendingDiffsPage_Init, whose script and styles
 * AddSideBySideResources includes.
 */
using System.Text;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using static Privobex.BuildMaster.Web.WebApplication.Resources.WebResources;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tables = Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;

[CanonicalUrl("/applications/configuration-files/edit/compare-pending")]
[SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles)]
internal sealed class PendingDiffsPage : BuildMasterSimplePage, ISecuredByApplicationShim, ISecuredByEnvironment
{
    /// <summary>
    /// Each argument is named after its property, so the values bind back to the
    /// QueryStringArgument properties below.
    /// </summary>
    public static string BuildUrl(int configurationFileId, string instanceName, int versionNumber) => HttpArgumentProvider.BuildUrl<PendingDiffsPage>(
        Arg(nameof(ConfigurationFileId), configurationFileId),
        Arg(nameof(InstanceName), instanceName),
        Arg(nameof(VersionNumber), versionNumber)
    );

    [QueryStringArgument]
    public int ConfigurationFileId { get; set; }
    [QueryStringArgument]
    public string InstanceName { get; set; }

    [QueryStringArgument]
    public int VersionNumber { get; set; }

    private readonly Lazy<Tables.ConfigurationFileVersions_Extended> getConfigVersion;

    private readonly Lazy<Tables.ConfigurationFiles_Extended> getConfigFile;

    public PendingDiffsPage()
    {
        // This local lazy makes the file query run at most once per page. getConfigFile takes the
        // first file row from it, and First throws if the query returns no rows.
        Lazy<Data.DB.Outputs.ConfigurationFiles_GetConfigurationFile> getConfigInfo = new(() => DB.ConfigurationFiles_GetConfigurationFile(ConfigurationFileId, YNIndicator.Yes));

        this.getConfigFile = new(() => getConfigInfo.Value.ConfigurationFiles_Extended.First());
        // The version row comes from its own query, and First throws when no version matches the
        // id, instance name and version number.
        this.getConfigVersion = new(() => DB.ConfigurationFiles_GetConfigurationFileVersion(ConfigurationFileId, InstanceName, VersionNumber).First());
    }
    protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

    /// <summary>
    /// Both security checks read the application and environment from the version row, so reading
    /// either one runs the version query.
    /// </summary>
    int? ISecuredByApplicationShim.ApplicationId => getConfigVersion.Value.Application_Id;
    int? ISecuredByEnvironment.EnvironmentId => getConfigVersion.Value.Environment_Id;

    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();

        // The MonacoDiffEditor built in CreateChildControls needs the Monaco script on the page.
        this.IncludeClientResource(Monaco.monacoJs);
    }

    protected override void CreateChildControls()
    {
        var version = this.getConfigVersion.Value;
        var config = this.getConfigFile.Value;
        this.Title = "Pending Changes for " + version.Instance_Name;

        // The left side is the version's bytes decoded as UTF-8, or empty when no bytes are
        // stored. The right side is always empty, so the whole file shows as changed text.
        var diffControl = new MonacoDiffEditor(version.File_Bytes is null ? "" : PrivobexLib.UTF8Encoding.GetString(version.File_Bytes), "") { DarkMode = this.IsDarkModeEnabled, FileName = config.ConfigurationFile_Name };

        this.MainContent.Add(
            new FlexPopupEditor(
                new Div(diffControl) { Class = "flex-content" },
                new FlexActionButtonContainer(new CloseModalButtonLink())
            )
            {
                ID = "compare-config-instances-modal",
            }
        );
        this.HeadContent.Add(new RenderJQueryDocReadyDelegator(w =>
        {
            // Writes BmPendingDiffsPage_Init( followed by a JSON object holding the query-string
            // InstanceName, so the name reaches the script as serialized JSON rather than raw
            // text.
            w.Write("BmPendingDiffsPage_Init(");
            PrivobexLib.Util.JavaScript.WriteJson(w, new { InstanceName = this.InstanceName });
            w.Write(");");
        }));
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("~/pages/configfiles/pendingdiffspage.cs.css"));
        this.IncludeClientResource(new JavascriptResource("~/pages/configfiles/pendingdiffspage.cs.js"));
        // The dark-mode stylesheet is added after the base stylesheet, and only when dark mode is
        // on.
        if (this.IsDarkModeEnabled)
        {
            this.IncludeClientResource(new StylesheetResource("~/pages/configfiles/pendingdiffspage.cs.darkmode.css"));
        }
    }
}
