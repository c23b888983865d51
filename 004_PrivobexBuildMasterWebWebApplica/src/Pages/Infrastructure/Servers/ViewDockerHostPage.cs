/*
 * Modal page listing the Docker containers on one server, for users who can manage infrastructure.
 * It loads the server by query-string ID, stops with an error box when no Docker or WSL Docker
 * version is recorded, and otherwise shows each container's name, image and status.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;


namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;

[PageTitle("Docker Engine Information")]
[SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
[CanonicalUrl("/administration/environments/servers/docker-host")]
[ModalPage]
internal sealed class ViewDockerHostPage : BuildMasterSimplePage
{
    [QueryStringArgument]
    public int ServerId { get; set; }

    public static string BuildUrl(int serverId) => HttpArgumentProvider.BuildUrl<ViewDockerHostPage>(Arg("ServerId", serverId));

    protected override void CreateChildControls()
    {
        var data = DB.Servers_GetServer(this.ServerId);
        var server = data.Servers.FirstOrDefault();
        // An unknown ID ends the request with a 404.
        if (server == null)
            throw new HttpException((int)System.Net.HttpStatusCode.NotFound, $"Server ID={this.ServerId} not found.");

        this.Title = server.Server_Name + " Containers";

        // Containers are queried only when at least one engine version is recorded. Otherwise only
        // the error box renders, with no Close button.
        if (string.IsNullOrEmpty(server.ServerInformation.DockerVersion) && string.IsNullOrEmpty(server.ServerInformation.WslDockerVersion))
        {
            this.MainContent.Add(InfoBox.Error("Docker or Docker (WSL) was not detected on this server"));
            return;
        }

        // Running containers sort first because true orders above false in a descending sort, then
        // by name. For example, b (running), a (exited) and c (running) list as b, c, a.
        var containersTable = new AhTable(
            new AhTableHeaderRow("Name", "Image", "Status"),
            from c in Data.DB.Servers_GetContainers(server.Server_Id).OrderByDescending(c => c.State_Name == "running").ThenBy(c => c.Container_Name)
            select new AhTableRow(c.Container_Name, c.Image_Name, c.Status_Text)
        );

        this.MainContent.Add(containersTable, new ActionButtonContainer(new CloseModalButtonLink()));
    }
}
