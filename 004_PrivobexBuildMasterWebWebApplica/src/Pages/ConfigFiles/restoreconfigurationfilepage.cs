/*
 * Asks for confirmation and then writes the configuration file row back with its current values
 * and Yes as the update's second argument. The lazy file query passes null as its second argument,
 * where the purge pages pass Yes. The one loaded row drives the security check, the title, the
 * confirmation text and the update in the click handler.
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
[CanonicalUrl("/applications/configuration-files/restore-file")]
[SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles)]
internal sealed class RestoreConfigurationFilePage : BuildMasterSimplePage, ISecuredByApplicationShim
{
    public static string BuildUrl(int configurationFileId) => HttpArgumentProvider.BuildUrl<RestoreConfigurationFilePage>(
        Arg(nameof(ConfigurationFileId), configurationFileId)
    );

    [QueryStringArgument]
    public int ConfigurationFileId { get; set; }
    private readonly Lazy<Tables.ConfigurationFiles_Extended> getConfigFile;
    public RestoreConfigurationFilePage()
    {
        // Here the second argument is null rather than YNIndicator.Yes, and First throws when no
        // row comes back.
        Lazy<Data.DB.Outputs.ConfigurationFiles_GetConfigurationFile> getConfigInfo = new(() => DB.ConfigurationFiles_GetConfigurationFile(ConfigurationFileId, null));

        this.getConfigFile = new(() => getConfigInfo.Value.ConfigurationFiles_Extended.First());
    }
    int? ISecuredByApplicationShim.ApplicationId => getConfigFile.Value.Application_Id;

    protected override void CreateChildControls()
    {
        var configFile = this.getConfigFile.Value;
        // The button text and the confirmation text use the same name-or-path fallback.
        this.Title = "Restore " + (configFile.ConfigurationFile_Name ?? configFile.FilePath_Text);

        var restoreButton = new PostBackButtonLink
        {
            InnerText = Title,
            Click = () =>
            {
                // Name, path and description are kept as read, the second argument is set to Yes
                // and the last two are null, so only those arguments can differ from the loaded
                // row.
                DB.ConfigurationFiles_UpdateConfigurationFile(
                    ConfigurationFileId, YNIndicator.Yes, configFile.ConfigurationFile_Name, configFile.FilePath_Text,
                    configFile.Description_Text, null, null
                );

                // Closes with a plain true result, not the PurgeComplete object that the purge
                // pages send.
                this.CloseModalWindow(true, null, true);
            }
        };
        this.MainContent.Add(
            new InfoBox(
                new P(
                    "Are you sure you want to retore the ",
                    new B(configFile.ConfigurationFile_Name ?? configFile.FilePath_Text),
                    " configuration file?"
                )
            ),
            new ActionButtonContainer(
                restoreButton,
                new CloseModalButtonLink()
            )
        );
    }
}
