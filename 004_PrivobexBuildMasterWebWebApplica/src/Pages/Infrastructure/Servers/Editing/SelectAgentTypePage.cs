/*
 * Shows a modal pick list of the ways a server can be connected: an installed agent that listens,
 * PowerShell remoting, SSH, an agent that connects in, or the local machine. Each item links to
 * its own edit page and passes the RedirectToServerPage flag through unchanged, so the choice made
 * by whoever opened this page carries over to the next one.
 */
using Privobex.BuildMaster.Data;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing;

[PageTitle("Select Agent/Communication Type")]
[CanonicalUrl("/servers/select-agent")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 575)]
[SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
internal sealed class SelectAgentTypePage : BuildMasterSimplePage
{
    /// <summary>
    /// Bound from the query string and optional; it is used here only to be forwarded into every
    /// edit page link.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool RedirectToServerPage { get; set; }

    /// <summary>
    /// Defaults to true, so callers that pass nothing get the redirect flag set.
    /// </summary>
    public static string BuildUrl(bool redirectToServerPage = true)
    {
        return HttpArgumentProvider.BuildUrl<SelectAgentTypePage>(Arg("RedirectToServerPage", redirectToServerPage));
    }

    protected override void CreateChildControls()
    {
        // Two items can be hidden. The incoming-connection option appears only when the listener
        // is enabled in configuration, and the localhost option is offered only while no server
        // named localhost exists.
        this.MainContent.Add(
            InfoBox.Info(
                "BuildMaster can communicate with servers that have the ",
                Controls.PrivobexDocsLink.PrivobexAgent("Privobex Agent"),
                " installed, or use \"agent-less\" communication with PowerShell remoting and SSH.  See the ",
                Controls.PrivobexDocsLink.Agents("Agents Documentation"),
                " to learn more how to prepare your servers so that BuildMaster can connect."
            ),
            new PickList(
                new PickListItem(
                    EditPrivobexPushAgentPage.BuildUrl(this.RedirectToServerPage),
                    "Privobex Agent",
                    "Connects to an Privobex Agent that is installed and listening on a remote server."
                ),
                new PickListItem(
                    EditPowerShellAgentPage.BuildUrl(this.RedirectToServerPage),
                    "PowerShell",
                    "Connect to the remote server using PowerShell remoting."
                ),
                new PickListItem(
                    EditSshAgentPage.BuildUrl(this.RedirectToServerPage),
                    "SSH",
                    "Connect to the remote server using SSH (Linux-only)."
                ),
                new PickListItem(
                    EditPrivobexPullAgentPage.BuildUrl(this.RedirectToServerPage),
                    "Listen for Privobex Agent",
                    "Listen for incoming connections from the Privobex Agent installed on a remote server."
                )
                {
                    Visible = BuildMasterConfig.Agents.ListenerEnabled
                },
                new PickListItem(
                    EditLocalAgentPage.BuildUrl(this.RedirectToServerPage),
                    "None (localhost)",
                    "Do not connect to a remote server, just use the server BuildMaster is running on."
                )
                {
                    Visible = DB.Servers_GetServerByName("localhost") == null
                }
            ),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
