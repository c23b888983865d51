/*
 * Renders an application's build-trigger tab and lets the browser ask the server to run one
 * resource monitor right away. CreateChildControls builds the banner, a tab strip with Triggers
 * selected, the trigger table and a create button. The table gets RefreshResourceMonitor as its
 * refresh callback. That Ajax method checks the caller's rights for the monitor's application
 * before messaging the service.
 */
using System.Linq;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AutomaticBuildTriggers;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    [PageTitle("Automatic Build Triggers")]
    [ApplicationCanonicalUrl("/automatic-build-triggers")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
    internal sealed class ApplicationAutomaticBuildTriggersPage : ApplicationSimplePageBase
    {
        /// <summary>
        /// Builds this page's URL for one application; the tab strip below also uses it for the
        /// selected Triggers tab.
        /// </summary>
        public static string BuildUrl(int applicationId) => BuildBaseUrl<ApplicationAutomaticBuildTriggersPage>(applicationId);

        protected override void CreateChildControls()
        {
            // The table is limited to this application, lists inactive triggers too and hides its
            // scope. The create button shows for a user who can manage either monitors or this
            // application, and the page reloads when the modal closes.
            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId, "Automatic Build Triggers"),
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Builds", ListBuildsPage.BuildUrl(this.ApplicationId)),
                        new Tab("Triggers", BuildUrl(this.ApplicationId)) {Selected = true },
                        new Tab("Deployments", ExecutionHistoryPage.BuildUrl(this.ApplicationId)),
                        new Tab("Unit Tests", BuildTestResultsPage.BuildUrl(this.ApplicationId))
                    ),
                    new AutomaticBuildTriggerTable(RefreshResourceMonitor)
                    {
                        ApplicationId = this.ApplicationId,
                        HideScope = true,
                        IncludeInactive = true
                    },
                    new ActionButtonContainer(
                        new OpenModalButtonLink(SelectBuildTriggerPage.BuildUrl(this.ApplicationId), "Create New Build Trigger")
                        {
                            RefreshOnClose = true,
                            Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Monitors_ManageMonitors, null, this.ApplicationId) || 
                                      WebUserContext.CanPerformTask(BuildMasterSecuredTask.Applications_ManageApplication, null, this.ApplicationId)
                        }
                    )
                )
            );
        }

        [AjaxMethod]
        public static void RefreshResourceMonitor(int resourceMonitorId)
        {
            // Loads all resource monitors and picks the one with the given id; an unknown id
            // leaves rm null, so the privilege check then receives a null application id.
            var rm = DB.ResourceMonitors_GetResourceMonitors().ResourceMonitors_Extended.FirstOrDefault(m => m.ResourceMonitor_Id == resourceMonitorId);

            // Placed before the service message so a run is only requested after the privilege
            // check has returned.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, null, rm?.Application_Id);
            BuildMasterServiceMessenger.RunResourceMonitorExecuter(resourceMonitorId);
        }
    }
}
