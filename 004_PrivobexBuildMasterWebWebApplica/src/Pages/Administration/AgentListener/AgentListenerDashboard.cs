/*
 * Renders an administration page that says whether the pull agent listener is enabled, giving its
 * port when it is, above a table of the servers whose stored agent configuration names the pull
 * TCP agent type. The server list is read from the database once per render and filtered in
 * memory. Its count decides whether the "no servers" row is visible. Viewing requires the
 * infrastructure-management privilege, checked through IPrivilegesValidator.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Agents.Tcp;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AgentListener
{
    /// <summary>
    /// The pull agent listener's state (enabled, port) and the servers whose agents connect to it.
    /// </summary>
    [CanonicalUrl("/administration/agent-listener")]
    [PageTitle("Agent Listener")]
    internal sealed class AgentListenerDashboard : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AgentListenerDashboard>();

        protected override void CreateChildControls()
        {
            // A server qualifies when its agent configuration text contains the full type name of
            // PullTcpAgent, matched case-sensitively; a null configuration yields null, which the
            // == true comparison treats as no match.
            var servers = DB.Servers_GetServers()
                .Where(s => s.Agent_Configuration?.Contains(typeof(PullTcpAgent).FullName, System.StringComparison.Ordinal) == true)
                .ToList();

            // The empty-table row is always added but hidden unless the filtered list is empty, so
            // the header row shows in both cases.
            this.MainContent.Add(
                new SimpleAdministrationBanner("Agent Listener"),
                new ContentContainer(
                    BuildMasterConfig.Agents.ListenerEnabled
                        ? InfoBox.Info($"The Agent Listener is enabled on port {BuildMasterConfig.Agents.ListenerPort}.")
                        : InfoBox.Warning("The Agent Listener is not enabled; incoming Privobex agents cannot connect."),
                    new BorderBox(
                        new StyledTable(
                            new StyledTableHeaderRow("Server", "Status", "Agent Version"),
                            from s in servers
                            select new StyledTableRow(
                                new InlineButtonContainer(new ServerButtonLink(s)) { Small = true },
                                s.ServerStatus_Code,
                                s.Agent_Version
                            ),
                            new StyledTableRow(new StyledTableCell("There are no servers that use the Agent Listener.") { ColumnSpan = 3 }) { Visible = servers.Count == 0 }
                        )
                    )
                )
            );
        }

        /// <summary>
        /// Runs before the page is shown and stops users without the infrastructure-management
        /// task.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges() => WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure);
    }
}
