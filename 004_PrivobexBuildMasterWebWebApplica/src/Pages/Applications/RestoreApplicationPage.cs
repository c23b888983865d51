/*
 * Shows a modal form for restoring an application from a package held in a package source, and
 * starts the restore as a background execution. The source picker can be preselected from the
 * query string, and the name and version pickers are chained to it. When Restore is clicked with
 * the default overwrite mode and an application with the chosen name already exists, an error is
 * shown and nothing is started. Otherwise the form values become an ImportApplicationExecution,
 * which is serialized into a new manual execution record. The modal then closes and points the
 * caller to that execution's progress page.
 */
using System;
using Privobex.BuildMaster.Applications.ImportExport;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls.Packages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Data;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    [PageTitle("Restore Application from Backup")]
    [CanonicalUrl("/restore-application")]
    [ModalPage(MinimumWidth = 650, MinimumHeight = 400)]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
    internal sealed class RestoreApplicationPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Read from the query string when present and handed to the source picker as its initial
        /// selection.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? PackageSourceId { get; set; }

        /// <summary>
        /// Callers use this to open the page with a package source already chosen.
        /// </summary>
        public static string BuildUrl(int? packageSourceId = null)
        {
            return HttpArgumentProvider.BuildUrl<RestoreApplicationPage>(Arg("PackageSourceId", packageSourceId));
        }

        protected override void CreateChildControls()
        {
            var ddlPackageSource = new PackageSourcePicker(null, false, false)
            {
                PackageSourceId = this.PackageSourceId
            };

            // The name picker takes the source picker so it can list packages from the chosen
            // source.
            var txtPackageName = new PackageNamePicker(ddlPackageSource);
            // The version picker takes both earlier pickers, so its versions depend on the
            // selected source and package name.
            var txtPackageVersion = new PackageVersionPicker(ddlPackageSource, txtPackageName);

            // Each item's value is the enum member's name, which lets the click handler turn the
            // selection back into an OverwriteBehavior with Enum.TryParse.
            var ddlOverwriteMode = new SelectList
            {
                Items =
                {
                    new SelectListItem("Default (do not overwrite)", OverwriteBehavior.None.ToString(), selected: true),
                    new SelectListItem("Rename Restored Appplication", OverwriteBehavior.RenameRestored.ToString()),
                    new SelectListItem("Merge Configuration", OverwriteBehavior.Merge.ToString())
                }
            };

            var chkRestoreHistory = new AhCheckboxInput
            {
                LabelText = "Restore history",
                Checked = true
            };

            // The message text is formatted when the control is built, from the name picker's
            // value at that moment. It stays hidden until the click handler finds a name conflict.
            var ctlAppAlreadyExistsError = new InfoBox(InfoBoxType.Error, new P($"The {txtPackageName.PackageName} application already exists and overwrite behavior is set to default."))
            {
                Visible = false
            };

            // The "create..." link targets _top so the secure resources page opens in the full
            // window rather than inside the modal.
            AhControls.Add(this.MainContent,
                ctlAppAlreadyExistsError,
                new Div(
                    new SlimFormField("Package source:",
                        new Div(ddlPackageSource) { Style = "width: 80%; display: inline-block;" },
                        " ",
                        new A(ListSecureResourcesPage.BuildUrl(default(ApplicationId)), "create...") { Target = "_top" })
                )
                { Class = "source" },
                new SlimFormField("Name:", txtPackageName),
                new SlimFormField("Version:", txtPackageVersion),
                new SlimFormField("History:", chkRestoreHistory),
                new SlimFormField("Overwrite behavior:", ddlOverwriteMode),
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Restore",
                        ClickAsync = async () =>
                        {
                            //stop executing if overwrite behavior is none (default) and app already exists
                            Enum.TryParse<OverwriteBehavior>(ddlOverwriteMode.SelectedValue, out var overwriteBehavior);

                            // Only the default mode checks for an existing application;
                            // RenameRestored and Merge skip straight to starting the restore.
                            if (overwriteBehavior == OverwriteBehavior.None)
                            {
                                var existingApp = ApplicationCache.GetApplication(txtPackageName.PackageName);

                                if (existingApp != null)
                                {
                                    ctlAppAlreadyExistsError.Visible = true;
                                    // Returning here leaves the modal open with the error visible
                                    // and creates no execution.
                                    return;
                                }
                            }
                            //start restore application execution

                            using var db = new DB.Context();

                            // The selected source id is looked up as a secure resource, and that
                            // resource's id is what the execution records.
                            var secureResource = DB.SecureResources_GetSecureResource(ddlPackageSource.PackageSourceId);

                            // Missing environments are always created, while history import
                            // follows the checkbox.
                            var execution = new ImportApplicationExecution
                            {
                                PackageSourceId = secureResource.SecureResource_Id,
                                PackageName = txtPackageName.PackageName,
                                PackageVersion = txtPackageVersion.PackageVersion,
                                OverwriteBehavior = overwriteBehavior,
                                CreateMissingEnvironments = true,
                                ImportHistory = chkRestoreHistory.Checked,
                                CreatedByUser = this.User.UserInfo
                            };

                            // The execution is stored as persisted-object XML, and the new
                            // execution's id is taken from the returned nullable value.
                            int executionId = (await db.Executions_CreateManualExecutionAsync(
                                "Restore Application",
                                Persistence.SerializeToPersistedObjectXml(execution),
                                (YNIndicator)BuildMasterConfig.Service.HighAvailabilityMode
                            )).Value;

                            // Closing the modal sends the caller to the progress page for the
                            // execution just created.
                            this.CloseModalWindow(
                                ExecutionInProgressPage.BuildUrl(executionId)
                            );
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
