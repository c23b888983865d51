/*
 * Shows a modal that confirms and then deletes one repository monitor, chosen by the
 * RepositoryMonitorId query string argument. The privilege check and the rendering each load the
 * monitor row. The check ties the required task to the monitor's application when it has one. The
 * rendering reads the stored configuration to choose the label "Scheduled Job" or "Repository
 * Monitor". That label is used in the title, the warning and the button. The delete happens only
 * when the postback button is clicked, and then the modal closes.
 */
using System.Reflection;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.RepositoryMonitors;
using Privobex.BuildMaster.Web.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AutomaticBuildTriggers
{
    [ModalPage(MinimumHeight = 300)]
    [PageTitle("Delete Repository Monitor")]
    [CanonicalUrl("/administration/repository-monitors/delete")]
    internal sealed class DeleteRepositoryMonitorPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int RepositoryMonitorId { get; set; }

        /// <summary>
        /// A monitor tied to an application needs Monitors_ManageMonitors on that application. A global
        /// monitor, or an id with no matching row, falls back to Monitors_ManageMonitors.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            // The lookup is synchronous because this interface method returns void. FirstOrDefault
            // yields null when no row matches the id.
            var repositoryMonitor_extended = DB.RepositoryMonitors_GetRepositoryMonitor(this.RepositoryMonitorId).RepositoryMonitors_Extended.FirstOrDefault();

            var applicationId = repositoryMonitor_extended?.Application_Id;
            if (applicationId == null)
                WebUserContext.ValidatePrivileges(Privobex.Security.BuildMasterSecuredTask.Monitors_ManageMonitors);
            else
                WebUserContext.ValidatePrivileges(Privobex.Security.BuildMasterSecuredTask.Monitors_ManageMonitors, applicationId: applicationId);
        }

        public static string BuildUrl(int repositoryMonitorId) => BuildUrl<DeleteRepositoryMonitorPage>(Arg("RepositoryMonitorId", repositoryMonitorId));

        protected override async Task CreateChildControlsAsync()
        {
            var repositoryMonitor_extended = (await DB.RepositoryMonitors_GetRepositoryMonitorAsync(this.RepositoryMonitorId)).RepositoryMonitors_Extended.FirstOrDefault();

            // With no matching monitor, the modal stays empty: no title, no warning and no delete
            // button.
            if (repositoryMonitor_extended == null)
                return;

            // The leading space lets the noun be appended straight after the name, as in "Delete
            // Nightly Repository Monitor".
            string noun = " Repository Monitor";

            // Any failure while deserializing or reading the attribute is swallowed, and the
            // default "Repository Monitor" label is kept.
            try
            {
                // Deserializing yields the concrete monitor class, so GetType below finds the
                // attribute declared on that class rather than on the base type.
                var repositoryMonitor = Persistence.DeserializeFromPersistedObjectXml<Privobex.Extensibility.RepositoryMonitors.RepositoryMonitor>(repositoryMonitor_extended.RepositoryMonitor_Configuration, true);
                var properties = repositoryMonitor.GetType().GetCustomAttribute<RepositoryMonitorPropertiesAttribute>();
                if (properties != null && properties.UseScheduleUI)
                    noun = " Scheduled Job";
            }
            catch
            {
                //ignored
            }

            this.Title = $"Delete {repositoryMonitor_extended.RepositoryMonitor_Name}{noun}";

            this.MainContent.Add(
                InfoBox.Warning(new P($"Are you sure you want to delete the \"{repositoryMonitor_extended.RepositoryMonitor_Name}\" { noun.ToLower() }?"))
            );

            this.MainContent.Add(
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = $"Delete{noun}",
                        ClickAsync = async () =>
                        {
                            // The delete uses the id from the query string, not the row loaded
                            // above.
                            await DB.RepositoryMonitors_DeleteRepositoryMonitorAsync(this.RepositoryMonitorId);
                            this.CloseModalWindow();
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }

    }
}
