/*
 * A modal that purges or deactivates a chosen set of applications, with the mode set by the
 * Deactivate flag. Deactivation runs synchronously for each selected name and then closes the
 * modal. Purging hands the selection to the nested status page, which queues the work as a
 * background job, and the user is redirected there. That job and the status page share two static
 * fields: a busy flag and a list of per-application status tuples. The job overwrites each tuple
 * as its purge ends, and the page reads the list on every AJAX refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications
{
    [ModalPage]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
    [CanonicalUrl("/purge-application")]
    internal sealed class PurgeApplicationPage : BuildMasterSimplePage
    {
        /// <summary>
        /// When the id is global, no application is preselected and the button that switches
        /// between modes is hidden.
        /// </summary>
        [IdQueryStringArgument(IsOptional = true)]
        public BuildMaster.ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// Read as a Y/N query value; false means purge mode.
        /// </summary>
        [YNQueryStringArgument(IsOptional = true)]
        public bool Deactivate { get; set; }

        public static string BuildUrl(BuildMaster.ApplicationId applicationId = default, bool deactivate = false) => BuildUrlBase<PurgeApplicationPage>(Arg(nameof(ApplicationId), applicationId), Arg(nameof(Deactivate), deactivate));

        protected override void CreateChildControls()
        {
            // This word is reused in the title, the confirm button and the field label.
            var action = this.Deactivate ? "Deactivate" : "Purge";

            this.Title = action + " Applications";

            // The cache is invalidated before the selector is filled so the list reflects the
            // current set of applications.
            BuildMaster.ApplicationCache.Invalidate();

            // The tags are application names, and every later step converts them back through
            // ApplicationId(name).
            var ddlApplications = new TagTextBox2(ApplicationCache.GetApplications(true).Select(a => a.Application_Name));
            if (!this.ApplicationId.IsGlobal)
                ddlApplications.SelectedTags.Add(this.ApplicationId.Name);

            var ctlPurge = new PostBackButtonLink($"{action} Applications", () =>
            {
                // Deactivation runs inline, one application at a time, and then closes the modal
                // without using the status page.
                if (this.Deactivate)
                {
                    foreach (var appName in ddlApplications.SelectedTags)
                    {
                        DB.Applications_DeactivateApplication(new BuildMaster.ApplicationId(appName));
                    }

                    this.CloseModalWindow();
                    return;
                }

                // Converted to ids because the status list records both the numeric Id and the
                // Name of each application.
                var selectedApplicationIds = ddlApplications.SelectedTags.Select(n => new BuildMaster.ApplicationId(n)).ToArray();

                PurgeApplicationStatusPage.Purge(selectedApplicationIds);

                // The redirect lets the user follow progress while the purge continues in the
                // background.
                this.Context.Response.Redirect(PurgeApplicationStatusPage.BuildUrl());
            })
            {
                Class = "button solid orange"
            };

            // Only one of the two info boxes is visible, depending on the mode. The mode-switch
            // button rebuilds this page's URL with the same id and the opposite flag.
            this.MainContent.Add(
                new InfoBox(
                    InfoBoxType.Information,
                    "Purging an application is permanent and cannot be undone. Consider ",
                    new A(BackupApplicationsPage.BuildUrl(this.ApplicationId), "backing-up your applications"),
                    " first or ",
                    new A(BuildUrl(this.ApplicationId, true), "de-activating"),
                    " instead."
                )
                {
                    Visible = !this.Deactivate
                },
                new InfoBox(
                    InfoBoxType.Warning,
                    new P(
                        "Deactivating an application will cancel all of its releases, deactivate automatic builds, and remove it ",
                        "from navigation and other menus throughout BuildMaster, keeping historical data for the application. "
                    )
                )
                {
                    Visible = this.Deactivate
                },
                new SlimFormField($"Applications to {action}:", ddlApplications),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(
                            BuildUrl(this.ApplicationId, deactivate: !this.Deactivate),
                            this.Deactivate ? "Purge Application" : "Deactivate Application"
                        )
                        {
                            Visible = this.ApplicationId.IsNotGlobal,
                            Hollow = true,
                            Color = ButtonColor.Red
                        }
                    ),
                    ctlPurge,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Nested status page that both starts the background purge and displays its progress.
        /// </summary>
        [ModalPage]
        [CanonicalUrl("/purge-application-status")]
        [PageTitle("Purge Application")]
        public sealed class PurgeApplicationStatusPage : BuildMasterSimplePage, IPrivilegesValidator
        {
            /// <summary>
            /// Set when a run starts and cleared only at the end of the background job.
            /// </summary>
            private static bool updating;
            /// <summary>
            /// Being static, this list is shared by every request and is replaced at the start of
            /// each new run.
            /// </summary>
            private static List<(int Id, string Name, InfoBlockType Status, string Message)> purgingStatus; // status is Info if queued, Success if done, Error if error

            internal static void Purge(BuildMaster.ApplicationId[] selectedApplicationIds)
            {
                // While a run is in progress, a new call returns without queuing anything, so the
                // status page keeps showing the batch that is already running.
                if (updating)
                    return;

                updating = true;

                // Every entry starts as Information with an empty message, which the page shows as
                // "Purging <name>...".
                purgingStatus = selectedApplicationIds.Select(s => (s.Id, s.Name, InfoBlockType.Information, "")).ToList();

                // The job purges the applications in list order, one at a time, and updates each
                // entry in place as it goes.
                AhHostingEnvironment.QueueBackgroundWorkItem(async (cancellationToken) =>
                {
                    for (int i = 0; i < purgingStatus.Count; i++)
                    {
                        var (id, name, _, _) = purgingStatus[i];

                        try
                        {
                            // Each application gets its own database context, created and disposed
                            // within that one iteration.
                            using var db = new DB.Context() { Timeout = 1000 };
                            await db.Applications_PurgeApplicationDataAsync(id);

                            // A null message is fine here because Success entries are shown only
                            // as "<name> Purged".
                            purgingStatus[i] = (id, name, InfoBlockType.Success, null);
                            cancellationToken.ThrowIfCancellationRequested();
                        }
                        catch (Exception ex)
                        {
                            // A failure marks only this entry as Error and records its message,
                            // and the loop goes on to the next application.
                            purgingStatus[i] = (id, name, InfoBlockType.Error, ex.Message);
                        }
                    }

                    // The cache is refreshed after the last purge, and only then is the busy flag
                    // cleared so that a later run can start.
                    BuildMaster.ApplicationCache.Invalidate();
                    updating = false;
                });
            }

            public static string BuildUrl() => BuildUrlBase<PurgeApplicationStatusPage>();

            protected override void CreateChildControls()
            {
                var mainPanel = new SimplePageControl(new H2("Purging applications..."));
                // Stays null until the first purge run, so the page shows only its heading until
                // then.
                if (purgingStatus != null)
                {
                    foreach (var (id, name, status, message) in purgingStatus)
                    {
                        // The text follows the status: Information shows "Purging X...", Error
                        // shows the captured message, and Success shows "X Purged".
                        var block = new InfoBlock(
                            status == InfoBlockType.Information ? "Purging " + name + "..." :
                            status == InfoBlockType.Error ? "Error purging " + name + ": " + message :
                                name + " Purged"
                        )
                        {
                            BlockType = status,
                            Solid = false
                        };

                        mainPanel.Controls.Add(new Div(block));
                    }
                }

                // The renderer re-renders the panel every RefreshInterval, so status changes made
                // by the background job show up without a manual reload.
                this.MainContent.Add(
                    new AjaxContentRenderer(mainPanel)
                    {
                        RefreshInterval = 1000
                    },
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
            }

            void IPrivilegesValidator.ValidatePrivileges()
            {
            }
        }
    }
}
