/*
 * Shows a modal form for backing up selected applications, either to a package source or to a
 * rooted directory on disk. Application names come from a cache map keyed by id, and an id in the
 * query string preselects that name. The output-directory box appears only while the picker's
 * "<diskpath>" entry is selected. On click the handler turns the chosen names back into ids and
 * sets either OutputDirectory or PackageSourceId on an export request that includes history. It
 * then queues the request as a manual execution and redirects to its progress page. Any failed
 * check ends the click without feedback.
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

[PageTitle("Backup Applications")]
[CanonicalUrl("/backup-application")]
[ModalPage(MinimumWidth = 650, MinimumHeight = 400)]
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
internal sealed class BackupApplicationsPage : BuildMasterSimplePage
{
    /// <summary>
    /// Optional query-string values that only preselect an application and a package source.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? ApplicationId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? PackageSourceId { get; set; }

    public static string BuildUrl(int? applicationId = null, int? packageSourceId = null)
    {
        return HttpArgumentProvider.BuildUrl<BackupApplicationsPage>(Arg(nameof(ApplicationId), applicationId), Arg(nameof(PackageSourceId), packageSourceId));
    }

    protected override void CreateChildControls()
    {
        // The map is keyed by application id with the name as value, and it is reused by the click
        // handler to turn names back into ids.
        var applications = ApplicationCache.GetApplications(true).ToSortedList(a => a.Application_Id, a => a.Application_Name);
        // Preselection happens only when the query id exists in the map. An unknown or missing id
        // starts with no tags.
        var initialApplication = this.ApplicationId.HasValue && applications.TryGetValue(this.ApplicationId.Value, out var appName)
            ? [appName]
            : Enumerable.Empty<string>();

        // Tag suggestions are the application names sorted alphabetically.
        var txtApplications = new TagTextBox(applications.Values.OrderBy(a => a), initialApplication);
        var ddlPackageSource = new PackageSourcePicker(PackageSourceId, false, true);
        // The placeholder only shows an example. The typed value is checked when the button is
        // clicked.
        var txtOutputDir = new AhTextInput { Placeholder = "ex: C:\\exports" };

        // The Hideable wrapper shows the output-directory box only while the picker's value equals
        // "<diskpath>", the same marker the click handler tests.
        MainContent.Add(
            InfoBox.Info(["Backing-up an application will create a package with all of the application's configuration and history to the target package source. ",
                "See our ",
                PrivobexDocsLink.BackingUpRestoringApplications("Backing Up & Restoring Applications Documentation"),
                " to learn more."
            ]),

            new SlimFormField("Applications:", txtApplications),
            new Div(new SlimFormField("Package source:", [new Div(ddlPackageSource) { Style = "width: 80%; display: inline-block;" }, " ", new A(ListSecureResourcesPage.BuildUrl(), "create...")
            {
                Target = "_top"
            },
            new Hideable(new Div(txtOutputDir))
            {
                Hideable.ShowIf(ddlPackageSource, "<diskpath>")
            }
            ])) { Class = "source" },

            new ActionButtonContainer(
                new PostBackButtonLink
                {
                    InnerText = "Backup Applications",
                    ClickAsync = async () =>
                    {
                        // An empty tag selection or an empty package-source value ends the click
                        // without queuing anything.
                        if (txtApplications.SelectedTags.Count == 0 || ddlPackageSource.SelectedValue == string.Empty)
                            return;

                        // Reverses the map from name to id. This relies on application names being
                        // distinct, because ToDictionary throws on a duplicate key.
                        var names = applications.ToDictionary(a => a.Value, a => a.Key);

                        var date = DateTime.UtcNow;
                        // Same version scheme as the backup-all page: yyMM.dd. plus minutes since
                        // UTC midnight. At 09:05 UTC the suffix is 545.
                        var version = date.ToString("yyMM.dd.") + ((int)date.TimeOfDay.TotalMinutes).ToString();

                        // Each selected tag must be a name present in the map, otherwise the
                        // indexer throws KeyNotFoundException.
                        var exportExecution = new ExportApplicationExecution
                        {
                            ApplicationIds = txtApplications.SelectedTags.Select(t => names[t]).ToArray(),
                            PackageName = null,
                            PackageVersion = version,
                            IncludeHistory = true
                        };

                        // The "<diskpath>" marker means export to a local directory, so no package
                        // source is looked up.
                        if (ddlPackageSource.SelectedValue == "<diskpath>")
                        {
                            // The path must be non-blank and rooted. For example "C:\exports"
                            // passes, while "exports" fails and ends the click.
                            if (string.IsNullOrWhiteSpace(txtOutputDir.Value) || !PathEx.IsPathRooted(txtOutputDir.Value))
                                return;

                            exportExecution.OutputDirectory = txtOutputDir.Value;
                        }
                        else
                        {
                            // Despite its name, this variable holds the resolved secure-resource
                            // record; only its id is used.
                            var packageSourceId = DB.SecureResources_GetSecureResource(ddlPackageSource.PackageSourceId);
                            if (packageSourceId == null)
                                return;

                            exportExecution.PackageSourceId = packageSourceId.SecureResource_Id;
                        }

                        // The execution is saved here and processed elsewhere; .Value is the new
                        // execution id.
                        var executionId = (await DB.Executions_CreateManualExecutionAsync(
                            "Backup Application",
                            exportExecution.SerializeToPersistedObjectXml(),
                            BuildMasterConfig.Service.HighAvailabilityMode
                        )).Value;

                        this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                    }
                },
                new CloseModalButtonLink()
            )
        );
    }
}
