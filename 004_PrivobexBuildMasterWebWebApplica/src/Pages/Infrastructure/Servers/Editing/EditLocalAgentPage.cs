/*
 * Edits the local agent, which has no settings of its own. It adds an info box saying the server
 * should be named "localhost", and it starts new servers with that name.
 */
using System;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing;

[CanonicalUrl("/servers/edit/local")]
[ModalPage]
[SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
internal sealed class EditLocalAgentPage : EditAgentPageBase<LocalAgent>
{
    public static string BuildUrl(int? serverId) => HttpArgumentProvider.BuildUrl<EditLocalAgentPage>(Arg("ServerId", serverId));
    public static string BuildUrl(bool redirectToServerPage) => HttpArgumentProvider.BuildUrl<EditLocalAgentPage>(Arg("RedirectToServerPage", redirectToServerPage));

    protected override void CreateEditAgentControls(LocalAgent agent, Data.Tables.Servers server, out Func<LocalAgent> createAgent)
    {
        // Overrides the name the base set, so an existing server keeps its own name and a new one
        // starts as "localhost".
        this.txtServerName.Value = server?.Server_Name ?? "localhost";
        // There are no agent fields, so the factory ignores the form.
        createAgent = () => new LocalAgent();
    }

    protected override Task InitializeAsync()
    {
        this.MainContent.Add(
            InfoBox.Info("This is the server that BuildMaster is currently running on. It should be named \"localhost\".")
        );

        return base.InitializeAsync();
    }
}
