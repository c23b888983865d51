/*
 * Shows, in a modal, the latest recorded states of one resource monitor picked by the
 * ResourceMonitorId query argument. CreateChildControls loads the monitor model and checks the
 * manage-monitors privilege, scoped to the monitor's application when it has one. It then shows
 * exactly one view: a not-yet-run warning, the last run's error, a no-states warning, a
 * single-value info box, or a key/value table. A close button is appended after whichever view was
 * chosen.
 */
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensibility.Git;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Linq;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors
{
    [ModalPage]
    [CanonicalUrl("/resource-monitors/states")]
    internal sealed class ListResourceMonitorStatesPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int ResourceMonitorId { get; set; }

        /// <summary>
        /// Fills the ResourceMonitorId query argument from repositoryMonitorId, so the value passed
        /// must be a resource monitor id.
        /// </summary>
        public static string BuildUrl(int repositoryMonitorId) => HttpArgumentProvider.BuildUrl<ListResourceMonitorStatesPage>(Arg("ResourceMonitorId", repositoryMonitorId));

        protected override void CreateChildControls()
        {
            // The privilege check has to follow this load, because the scope it needs depends on
            // the monitor's Application_Id; a monitor with no application needs the unscoped
            // privilege.
            var monitor = ResourceMonitorModel.Create(this.ResourceMonitorId);
            if (monitor.MonitorInfo.Application_Id == null)
            {
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Monitors_ManageMonitors);
            }
            else
            {
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Monitors_ManageMonitors, applicationId: monitor.MonitorInfo.Application_Id);
            }

            // When the monitor has no resource info, the null-conditional yields null, which
            // concatenates as nothing, so the title simply ends after "for ".
            this.Title = "Latest " + monitor.StateTypeDisplayName + " info for " + monitor.ResourceInfo?.SecureResource_Name;

            // The branches are tested in this order, so when the last run reported an error
            // message the recorded states are not shown at all.
            if (monitor.MonitorInfo.LastRun_Date == null)
            {
                this.MainContent.Add(
                    InfoBox.Warning("This " + monitor.MonitorTypeDisplayName + " has not yet been run.")
                );
            }
            else if (monitor.MonitorInfo.LastRunErrorMessage_Text != null)
            {
                this.MainContent.Add(
                    InfoBox.Warning(
                        new H2("Error Running " + monitor.MonitorTypeDisplayName),
                        new P("The follow error was reported when running at " + WUtil.FormatUtcDateTime(monitor.MonitorInfo.LastRun_Date) + ": " + monitor.MonitorInfo.LastRunErrorMessage_Text),
                        new P(new Element("code", monitor.MonitorInfo.LastRunErrorStack_Text))
                    )
                );
            }
            else if (monitor.States.Count == 0)
            {
                this.MainContent.Add(
                    InfoBox.Warning($"No recorded {monitor.StateTypeDisplayName}s exists, which mean they were filtered out or there was an issue running the {monitor.MonitorTypeDisplayName}.")
                );
            }
            else if (monitor.States.Count == 1 && monitor.States.Keys.First() == "")
            {
                this.MainContent.Add(
                    InfoBox.Info($"The last recorded {monitor.StateTypeDisplayName} was: {monitor.States.First().Value}")
                );
            }
            else
            {
                // The columns are labelled Branch and Commit only for a Git repository monitor
                // over a Git repository with SyncLocal set. The rows are built the same way in
                // both branches, with each state key beside its value's HTML description.
                if (monitor.Monitor is GitRepositoryMonitor && monitor.Resource is GitRepository gitRepository && gitRepository.SyncLocal)
                {
                    this.MainContent.Add(
                        new AhTable(
                            new AhTableHeaderRow(
                                "Branch",
                                "Commit"
                            ),
                            from s in monitor.States
                            select new AhTableRow(
                                s.Key,
                                new LiteralHtml(s.Value.GetDescription().ToHtml(), false)
                            )
                        )
                    );
                }
                else
                {
                    this.MainContent.Add(
                        new AhTable(
                            new AhTableHeaderRow(
                                monitor.StateTypeDisplayName,
                                "Value"
                            ),
                            from s in monitor.States
                            select new AhTableRow(
                                s.Key,
                                new LiteralHtml(s.Value.GetDescription().ToHtml(), false)
                            )
                        )
                    );
                }
            }

            this.MainContent.Add(
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Empty; the privilege check runs in CreateChildControls instead, once the monitor, and
        /// with it its application, has been loaded.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
