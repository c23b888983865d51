/*
 * Asks for confirmation and then purges a whole configuration file from a modal window. The
 * warning says this also removes all instances and history. Authorization depends only on the
 * file's application, read through the same lazy file query that CreateChildControls uses. The
 * click handler purges by id and closes the modal with PurgeComplete set to true.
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
[CanonicalUrl("/applications/configuration-files/purge-file")]
[SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles)]
internal sealed class PurgeConfigurationFilePage : BuildMasterSimplePage, ISecuredByApplicationShim
{
    public static string BuildUrl(int configurationFileId) => HttpArgumentProvider.BuildUrl<PurgeConfigurationFilePage>(
        Arg(nameof(ConfigurationFileId), configurationFileId)
    );

    [QueryStringArgument]
    public int ConfigurationFileId { get; set; }
    private readonly Lazy<Tables.ConfigurationFiles_Extended> getConfigFile;
    public PurgeConfigurationFilePage()
    {
        Lazy<Data.DB.Outputs.ConfigurationFiles_GetConfigurationFile> getConfigInfo = new(() => DB.ConfigurationFiles_GetConfigurationFile(ConfigurationFileId, YNIndicator.Yes));

        // First throws when the query returns no file row for the id.
        this.getConfigFile = new(() => getConfigInfo.Value.ConfigurationFiles_Extended.First());
    }
    int? ISecuredByApplicationShim.ApplicationId => getConfigFile.Value.Application_Id;

    protected override void CreateChildControls()
    {
        var config = this.getConfigFile.Value;
        // The button reuses this title as its text, so the name-or-path fallback shows in both
        // places.
        this.Title = "Purge " + (config.ConfigurationFile_Name ?? config.FilePath_Text);

        var purgeButton = new PostBackButtonLink
        {
            InnerText = Title,
            Class = "button solid red",
            Click = () =>
            {
                // The purge uses the query-string id. The redirect below needs the row's
                // Application_Id, and .Value throws if that is null.
                DB.ConfigurationFiles_PurgeConfigurationFile(ConfigurationFileId);
                // Reports PurgeComplete and sends the opener, the purged file's editor, to the
                // application's configuration files.
                this.CloseModalWindow(false, ConfigurationFileOverviewPage.BuildUrl(config.Application_Id.Value), new { PurgeComplete = true });
            }
        };
        this.MainContent.Add(
            InfoBox.Warning(
                new P(
                    "Are you sure you want to purge the ",
                    new B(config.ConfigurationFile_Name ?? config.FilePath_Text),
                    " configuration file? This will remove all instances and historical data related to it."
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
