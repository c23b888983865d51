/*
 * Shows a modal with a warning that the operation may be slow, plus a primary button whose
 * postback handler awaits DB.Database_UpdateStatsAsync and then closes the modal window.
 */
using Privobex.BuildMaster.Data;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Database;

[ModalPage(Height = 250)]
[CanonicalUrl("/administration/database/update-statistics")]
[PageTitle("Update Database Statistics")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class UpdateStatisticsPage : BuildMasterSimplePage
{
    /// <summary>
    /// Takes no arguments, since the page reads no query-string values.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<UpdateStatisticsPage>();

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Warning,
                "This operation may take a while. Please do not reload this page, this window will close once it has been completed."
            ),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Update Statistics",
                    async () =>
                    {
                        // The modal closes only after the awaited call completes; if the call
                        // throws, CloseModalWindow is not reached.
                        await DB.Database_UpdateStatsAsync();
                        this.CloseModalWindow();
                    }
                )
                {
                    Color = ButtonColor.Primary
                },
                new CloseModalButtonLink()
            )
        );
    }
}
