/*
 * Shows a modal explaining vacuum and analyze, with a button whose postback handler awaits
 * DatabaseMan.VacuumAndAnalyzeAsync and then closes the modal. A second button closes the modal
 * without running anything.
 */
using Privobex.BuildMaster.Data;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Npgsql;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Database;

[ModalPage]
[PageTitle("Vacuum & Analyze Database")]
[CanonicalUrl("/administration/database/vacuum")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class VacuumDatabasePage : BuildMasterSimplePage
{
    /// <summary>
    /// Builds the URL with no arguments because the page defines none.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<VacuumDatabasePage>();

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            InfoBox.Info(
                new P(
                    "Running a vacuum and analyze will reclaim wasted space and potentially improve query performance of large tables.\n" +
                    "This is a potentially time and resource intensive operation depending on the size of your database."
                )
            ),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Run Vacuum & Analyze",
                    async () =>
                    {
                        // CloseModalWindow runs only after the awaited call returns; an exception
                        // from the call skips the close, and no handler here catches it.
                        await DatabaseMan.VacuumAndAnalyzeAsync();
                        this.CloseModalWindow();
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
