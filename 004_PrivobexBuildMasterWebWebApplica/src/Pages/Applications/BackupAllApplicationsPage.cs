/*
 * Shows a modal form that queues one backup of every application into a package source the user
 * picks. The package-source picker is built once and captured by the click handler, which reads
 * the user's choice when the post-back runs. On click the handler resolves the chosen secure
 * resource and reads all application ids from the database. It then fills an export request that
 * includes history, serializes it to XML and stores it as a manual execution. Finally it closes
 * the modal and opens that execution's progress page.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Applications.ImportExport;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Packages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Data;
using Privobex.IO;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications;

/// <summary>
/// Exporting requires the Applications_ManageApplication task. Cloning requires Applications_ManageApplication instead.
/// </summary>
[PageTitle("Backup All Applications")]
[CanonicalUrl("/backup-all-applications")]
[ModalPage(MinimumWidth = 650, MinimumHeight = 400)]
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
internal sealed class BackupAllApplicationsPage : BuildMasterSimplePage
{
    /// <summary>
    /// Optional query-string value used only to preselect the picker. The click handler reads the
    /// picker's current selection, not this property.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? PackageSourceId { get; set; }

    /// <summary>
    /// Other pages call this to open the modal, optionally passing a package source to preselect.
    /// </summary>
    public static string BuildUrl(int? packageSourceId = null)
    {
        return HttpArgumentProvider.BuildUrl<BackupAllApplicationsPage>(Arg(nameof(PackageSourceId), packageSourceId));
    }

    protected override void CreateChildControls()
    {
        // The handler below closes over this instance, so whatever the user selects before
        // clicking is what gets exported to.
        var ddlPackageSource = new PackageSourcePicker(PackageSourceId, false, false);

        MainContent.Add(
            InfoBox.Warning(["This will back-up all active applications (including configuration and history) to the target package source. ",
                "See our ",
                PrivobexDocsLink.BackingUpRestoringApplications("Backing Up & Restoring Applications Documentation"),
                " to learn more about backing-up and restoring applications."]),

            new Div(
                new SlimFormField("Applications:", ["all [", new A(BackupApplicationsPage.BuildUrl(), "select specific application(s)"), "]"]),

                new SlimFormField("Package source:", [new Div(ddlPackageSource) { Style = "width: 80%; display: inline-block;" }, " ", new A(ListSecureResourcesPage.BuildUrl(), "create...")
                {
                    Target = "_top"
                }])
            ) { Class = "source" },

            new ActionButtonContainer(
                new PostBackButtonLink
                {
                    InnerText = "Backup Applications",
                    ClickAsync = async () =>
                    {
                        // The lookup goes through the static DB call, not the db context opened on
                        // the line above. The context is only used for the application and
                        // execution queries further down.
                        using var db = new DB.Context();
                        var source = DB.SecureResources_GetSecureResource(ddlPackageSource.PackageSourceId);
                        // A selection that does not resolve to a secure resource ends the click
                        // silently: nothing is queued and the modal stays open.
                        if (source == null)
                            return;

                        // The date is read once, so the date part and the minute count come from
                        // the same instant.
                        var date = DateTime.UtcNow;
                        // Version is yyMM.dd. followed by minutes since UTC midnight, truncated to
                        // an int from 0 to 1439. For example, 14:30 UTC on day 05 gives a version
                        // ending in .05.870. Two backups started in the same UTC minute get the
                        // same version.
                        var version = date.ToString("yyMM.dd.") + ((int)date.TimeOfDay.TotalMinutes).ToString();

                        // The application list is read at click time, so applications created
                        // after the page rendered are still included.
                        var exportExecution = new ExportApplicationExecution
                        {
                            ApplicationIds = (await db.Applications_GetApplicationsAsync()).Select(a => a.Application_Id).ToArray(),
                            PackageVersion = version,
                            PackageSourceId = source.SecureResource_Id,
                            IncludeHistory = true
                        };

                        // The export is not run here. The serialized request is saved as a manual
                        // execution that is processed elsewhere, and .Value takes the new
                        // execution's id.
                        var executionId = (await db.Executions_CreateManualExecutionAsync(
                            "Backup Application",
                            exportExecution.SerializeToPersistedObjectXml(),
                            BuildMasterConfig.Service.HighAvailabilityMode
                        )).Value;

                        // Closes the modal and sends the parent window to the progress page for
                        // the new execution.
                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                    }
                },
                new CloseModalButtonLink()
            )
        );
    }
}
