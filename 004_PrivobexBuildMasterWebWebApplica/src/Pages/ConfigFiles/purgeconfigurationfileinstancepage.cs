/*
 * Asks for confirmation and then purges one named instance of a configuration file from a modal
 * window. A single lazily loaded file query supplies both the file row and the instance row, so
 * the security checks and CreateChildControls reuse one database result. The purge runs only in
 * the postback button's click handler. After it, the modal closes and passes an object with
 * PurgeComplete set to true.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tables = Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;

[ModalPage(Width = 512, MinimumHeight = 300)]
[CanonicalUrl("/applications/configuration-files/purge-instance")]
[SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles)]
internal sealed class PurgeConfigurationFileInstancePage : BuildMasterSimplePage, ISecuredByApplicationShim, ISecuredByEnvironment
{
    public static string BuildUrl(int configurationFileId, string instanceName) => HttpArgumentProvider.BuildUrl<PurgeConfigurationFileInstancePage>(
        Arg(nameof(ConfigurationFileId), configurationFileId),
        Arg(nameof(InstanceName), instanceName)
    );

    [QueryStringArgument]
    public int ConfigurationFileId { get; set; }

    [QueryStringArgument]
    public string InstanceName { get; set; }

    private readonly Lazy<Tables.ConfigurationFiles_Extended> getConfigFile;

    private readonly Lazy<Tables.ConfigurationFileInstances_Extended> getInstance;

    public PurgeConfigurationFileInstancePage()
    {
        Lazy<Data.DB.Outputs.ConfigurationFiles_GetConfigurationFile> getConfigInfo = new(() => DB.ConfigurationFiles_GetConfigurationFile(ConfigurationFileId, YNIndicator.Yes));

        this.getConfigFile = new(() => getConfigInfo.Value.ConfigurationFiles_Extended.First());
        // The instance name is matched ordinally, ignoring case, so "Prod" in the URL finds an
        // instance stored as "prod". First throws when no instance of this file has that name.
        this.getInstance = new(() => getConfigInfo.Value.ConfigurationFileInstances_Extended.First(i => string.Equals(i.Instance_Name, InstanceName, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The application comes from the file row and the environment from the instance row, so the
    /// checks force both lazy loaders to run.
    /// </summary>
    int? ISecuredByApplicationShim.ApplicationId => getConfigFile.Value.Application_Id;
    int? ISecuredByEnvironment.EnvironmentId => getInstance.Value.Environment_Id;

    protected override void CreateChildControls()
    {
        var config = this.getConfigFile.Value;
        var instance = this.getInstance.Value;
        // A file with no name falls back to its path text, both here and in the warning text
        // below.
        this.Title = $"Purge {config.ConfigurationFile_Name ?? config.FilePath_Text} ({instance.Instance_Name})";

        var purgeButton = new PostBackButtonLink
        {
            InnerText = "Purge " + instance.Instance_Name + " Instance",
            Class = "button solid red",
            Click = () =>
            {
                // The purge uses the query-string InstanceName as given, not the stored casing of
                // the matched row.
                DB.ConfigurationFiles_PurgeConfigurationFileInstance(this.ConfigurationFileId, this.InstanceName, YNIndicator.Yes);
                this.CloseModalWindow(true, null, new { PurgeComplete = true });
            }
        };
        this.MainContent.Add(
            InfoBox.Warning(
                new P(
                    "Are you sure you want to purge the ",
                    new B(instance.Instance_Name),
                    " instance of " + (config.ConfigurationFile_Name ?? config.FilePath_Text) + "? ",
                    "This will remove any historical data related to the instance and unlink any template instances assigned to it."
                ),
                new P("This cannot be undone.")
            ),
            new ActionButtonContainer(
                purgeButton,
                new CloseModalButtonLink()
            )
        );
    }
}
