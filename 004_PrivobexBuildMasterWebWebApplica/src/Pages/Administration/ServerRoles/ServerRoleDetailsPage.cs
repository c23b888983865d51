/*
 * Shows the details page for one server role. It fails with an ArgumentException naming the id
 * when the base page resolves no role. The page shows the role's name and its server and
 * environment counts, each count linking to a list filtered by this role. A sidebar holds the
 * variable summary scoped to the role, all under a breadcrumb back to the Server Roles list. The
 * edit link, which opens EditServerRolePage in a modal, is hidden while infrastructure sync is
 * enabled.
 */
using System;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ServerRoles
{
    [CanonicalUrl("/administration/server-roles/details")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
    internal sealed class ServerRoleDetailsPage : ServerRolePageBase
    {
        public static string BuildUrl(int serverRoleId) => HttpArgumentProvider.BuildUrl<ServerRoleDetailsPage>(Arg("ServerRoleId", serverRoleId));

        protected override void CreateChildControls()
        {
            var role = this.ServerRole;
            if (role == null)
                throw new ArgumentException($"Server role (ID={this.ServerRoleId}) does not exist.");
            this.Title = role.ServerRole_Name + " Server Role";

            // Each count is wrapped in a link, so clicking it opens the matching list filtered to
            // this role rather than a separate page for the count.
            var attrs = new TitledContainer(
                new TitledContainerHeading(
                    "Details",
                    new ModalHyperLink(EditServerRolePage.BuildUrl(role.ServerRole_Id), "edit") { Visible = !BuildMasterConfig.InfrastructureSync.Enabled }
                ),
                new StyledTable(
                    new StyledTableRow("Name:", role.ServerRole_Name),
                    new StyledTableRow("Servers:", new A(role.Servers_Count) { Href = ListServersPage.BuildUrl(serverRoleId: role.ServerRole_Id) }),
                    new StyledTableRow("Environments:", new A(role.Environments_Count) { Href = ListEnvironmentsPage.BuildUrl(role.ServerRole_Id) })
                )
            );

            // The variable summary gets a context holding only the server role id, so it covers
            // just this role's variables. IsIdRequired keeps the wrapper's id in the rendered
            // output.
            var sideBar = new Div(new VariableSummary(new SimpleBuildMasterContext(serverRoleId: role.ServerRole_Id)) { ID = "role-vars" }) { IsIdRequired = true };

            // The breadcrumb's last entry is plain text because it names the current page.
            this.MainContent.Add(
                new BreadcrumbBanner
                {
                    { "Admin", AdministrationOverviewPage.BuildUrl() },
                    { "Server Roles", ListServerRolesPage.BuildUrl() },
                    role.ServerRole_Name
                },
                new ContentContainer(
                    new InfrastructureSyncWarningBox(),
                    new TwoColumnContainer(attrs, sideBar)
                )
            );
        }
    }
}
