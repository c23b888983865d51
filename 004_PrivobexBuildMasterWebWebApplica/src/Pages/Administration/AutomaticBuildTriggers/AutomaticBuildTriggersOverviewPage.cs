/*
 * Lists the automatic build triggers, inactive ones included, behind the Monitors_ManageMonitors
 * task, with buttons that open modal pages to create a build trigger or a scheduled job. Both
 * modals refresh this page when they close, so new entries show up in the table. The table
 * receives RefreshResourceMonitor as its callback. That Ajax method checks the privilege again and
 * asks the service messenger to run the executer for the given monitor id.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.RepositoryMonitors;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.RepositoryMonitors;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AutomaticBuildTriggers
{
    /// <summary>
    /// The whole page needs Monitors_ManageMonitors.
    /// </summary>
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Monitors_ManageMonitors)]
    [PageTitle("Automatic Build Triggers")]
    [AlternateUrl("/administration/repository-monitors")]
    [AlternateUrl("/administration/webhooks")]
    [CanonicalUrl("/administration/automatic-build-triggers")]
    internal sealed class AutomaticBuildTriggersOverviewPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => BuildUrl<AutomaticBuildTriggersOverviewPage>();

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new BreadcrumbBanner
                {
                    {"Admin", AdministrationOverviewPage.BuildUrl()},
                    {this.Title, string.Empty}
                },
                new ContentContainer(
                    new AutomaticBuildTriggerTable(RefreshResourceMonitor) { IncludeInactive = true },
                    new ActionButtonContainer(
                        new OpenModalButtonLink(SelectBuildTriggerPage.BuildUrl(), "Create New Build Trigger") { RefreshOnClose = true },
                        new OpenModalButtonLink(ResourceMonitors.EditScheduledJobPage.BuildUrl(null, null), "Create New Scheduled Job") { RefreshOnClose = true }
                    )
                )
            );
        }

        [AjaxMethod]
        public static void RefreshResourceMonitor(int resourceMonitorId)
        {
            // The check runs inside the Ajax call itself. A user without Monitors_ManageMonitors
            // is refused before any executer is started.
            Web.Security.WebUserContext.ValidatePrivileges(Privobex.Security.BuildMasterSecuredTask.Monitors_ManageMonitors);
            BuildMasterServiceMessenger.RunResourceMonitorExecuter(resourceMonitorId);
        }

    }
}
