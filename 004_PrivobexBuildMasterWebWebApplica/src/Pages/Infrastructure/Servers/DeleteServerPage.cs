/*
 * Shows a modal warning asking the user to confirm deleting one server, and deletes it when the
 * button posts back. Access is checked per server through IPrivilegesValidator rather than a
 * page-level task attribute, and no license is required to open the page.
 */
using System.Linq;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers
{
    [LicenseNotRequired]
    [ModalPage(Width = 640, Height = 250)]
    [CanonicalUrl("/administration/environments/servers/delete")]
    internal sealed class DeleteServerPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument]
        public int ServerId { get; set; }

        public static string BuildUrl(int serverId) =>
            HttpArgumentProvider.BuildUrl<DeleteServerPage>(
                Arg(nameof(ServerId), serverId));

        protected override void CreateChildControls()
        {
            // First() throws if no server has ServerId, so the page fails instead of rendering
            // without a name.
            var server = DB.Servers_GetServer(this.ServerId).Servers.First();
            this.Title = "Delete " + server.Server_Name + " Server";

            var deleteLink = new PostBackButtonLink
            {
                InnerText = "Delete Server",
                Click = () =>
                {
                    // The delete runs before the modal closes with true; if it throws,
                    // CloseModalWindow is not reached.
                    DB.Servers_DeleteServer(this.ServerId);
                    this.CloseModalWindow(true);
                }
            };

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, new P("Deleting a server is a permanent action and may result in build failures. Are you sure you want to permanently delete this server?")),
                new ActionButtonContainer([deleteLink, new CloseModalButtonLink()])
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            const BuildMasterSecuredTask taskId = BuildMasterSecuredTask.Infrastructure_ManageInfrastructure;
            // The task check is passed this server's id, so the permission is evaluated for that
            // server. If it fails, a SecurityException stops the page.
            if (!WebUserContext.CanPerformTask(taskId, serverId: this.ServerId))
                throw new System.Security.SecurityException();
        }
    }
}
