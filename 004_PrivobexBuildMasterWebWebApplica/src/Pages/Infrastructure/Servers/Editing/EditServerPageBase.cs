/*
 * Shared base for the server edit pages. It loads the server named by the optional ServerId query
 * argument at most once per page instance, on the first read of ServerEnvironments or Server.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Serialization;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing;

internal abstract class EditServerPageBase : BuildMasterSimplePage
{
    private readonly Lazy<DB.Outputs.Servers_GetServer> getServer;

    [QueryStringArgument(IsOptional = true)]
    public int? ServerId { get; set; }

    public IList<Environments_Extended> ServerEnvironments => this.getServer.Value.Environments_Extended;

    /// <summary>
    /// Null when the result has no server row.
    /// </summary>
    protected Privobex.BuildMaster.Data.Tables.Servers? Server => this.getServer.Value.Servers.FirstOrDefault();

    public EditServerPageBase()
    {
        this.getServer = new Lazy<DB.Outputs.Servers_GetServer>(() => DB.Servers_GetServer(this.ServerId));
    }
}
