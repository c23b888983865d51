/*
 * Page control that shows a tab strip linking the Servers, Environments and Server Roles list
 * pages. During initialization it marks a tab active when the hosting page is of that tab's page
 * type, so any other page shows no selected tab.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ServerRoles;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure;

public class InfrastructureTabs : SimplePageControl
{
    protected override Task InitializeAsync()
    {
        this.Controls.Add(
            new HollowTabs(
                new Tab("Servers", ListServersPage.BuildUrl(), this.Page is ListServersPage),
                new Tab("Environments", ListEnvironmentsPage.BuildUrl(), this.Page is ListEnvironmentsPage),
                new Tab("Server Roles", ListServerRolesPage.BuildUrl(), this.Page is ListServerRolesPage)
            )
        );

        // The tabs are added before the base initialization runs.
        return base.InitializeAsync();
    }
}
