/*
 * Shows a modal that explains PostgreSQL transaction ID age and lets an administrator run VACUUM
 * FREEZE. When the page is built, it reads the database's transaction ID age and makes one of
 * three notices visible based on two thresholds. The button awaits the freeze and then closes the
 * modal with a true result.
 */
using System;
using System.Threading.Tasks;
using static Privobex.BuildMaster.Data.DatabaseMan;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Database;

[Privobex.Web.PageFree.ModalPage]
[Privobex.Web.PageFree.PageTitle("Vacuum Freeze Database")]
[Privobex.Web.PageFree.CanonicalUrl("/administration/database/vacuum-freeze")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class VacuumFreezeDatabasePage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<VacuumFreezeDatabasePage>();
    /// <summary>
    /// Building the controls is async because the age must be fetched before deciding which notice
    /// is visible.
    /// </summary>
    protected override async Task CreateChildControlsAsync()
    {
        var stats = await GetDatabaseInfoAsync(this.Context.CancellationToken);
        // Missing statistics count as age 0, so the "normal" notice is shown rather than a
        // warning.
        var age = stats?.TransactionIdAge ?? 0;

        // The visibility ranges are below 500,000,000, from 500,000,000 up to but not including
        // 1,000,000,000, and 1,000,000,000 or more, so exactly one notice shows. For example, an
        // age of 750,000,000 shows only the maintenance-window note.
        this.MainContent.Add(
            InfoBox.Info(
                new P("PostgreSQL uses a limited pool of transaction IDs to track changes in your database. Over time, especially with \nheavy usage or large cleanups, these IDs can become exhausted if old data isn't properly maintained. When the age \nshown above gets too high, the database risks entering a protective mode that can block new writes."),
                new P("VACUUM FREEZE safely marks old data as permanently visible, freeing up transaction IDs and resetting the age counter. \nThis is a targeted maintenance operation that helps prevent serious issues before they occur."),
                new P("This is a potentially time and resource intensive operation depending on the size of your database.")
            ),
            new InfoBox(InfoBoxType.Warning, new P("This database's transaction ID age is very high. Is is recommended to run a VACUUM FREEZE as soon as possible to prevent outages.")){Visible = age >= (500_000_000 * 2)},
            new InfoBox(InfoBoxType.Note, new P("This database's transaction ID age is moderately high. Consider running a VACUUM FREEZE in your next maintenance window.")){Visible = age >= 500_000_000 && age < (500_000_000 * 2)},
            new InfoBox(InfoBoxType.Note, new P("This database's transaction ID age is normal. No action is needed at this time.")){Visible = age < 500_000_000},
            new ActionButtonContainer(
                new PostBackButtonLink("Run Vacuum Freeze", async () =>
                {
                    // The modal closes only after the freeze task completes, so a long vacuum
                    // keeps the postback waiting for that whole time.
                    await VacuumFreezeAsync();
                    this.CloseModalWindow(true);
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
