/*
 * Reads the high-availability flag from the service configuration and the registered cluster
 * nodes, then renders them as a table under an info line that states the current mode. Modal links
 * add a node, configure failover and switch the mode. The switch link targets the opposite of the
 * current flag, so its label and the mode it requests always agree.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ClusterManagement;

/// <summary>
/// The nodes of the cluster with their state, and the links to add a node, set a node's messenger endpoint, configure
/// failover and switch high availability.
/// </summary>
[PageTitle("Cluster Management")]
[CanonicalUrl("/administration/cluster")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class ClusterManagementPage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ClusterManagementPage>();

    protected override void CreateChildControls()
    {
        var highAvailability = BuildMasterConfig.Service.HighAvailabilityMode;
        // Sorted by node name and materialized once, so the table rows and the empty-row check
        // below both use the same list.
        var nodes = DB.ClusterNodes_GetNodes().OrderBy(n => n.Node_Name).ToList();

        // Only nodes whose type code is "S" get a link to set their messenger endpoint (showing
        // "(none)" when unset); every other type shows "-". Status joins two flags: live and
        // primary gives "live, primary", while any Live value other than true gives "not
        // responding". The last-updated time is shown in the server's local time zone. The
        // five-column "No nodes" row is hidden unless the list is empty.
        var table = new AhTable(
            new AhTableHeaderRow("Node", "Type", "Messenger Endpoint", "Last Updated", "Status"),
            nodes.Select(n => new AhTableRow(
                n.Node_Name,
                n.NodeType_Code,
                n.NodeType_Code == "S" ? new ModalHyperLink(ConfigureNodeMessengerEndpointPage.BuildUrl(n.ClusterNode_Id), n.MessengerEndpointAddress_Text ?? "(none)") : "-",
                n.LastUpdated_Date.ToLocalTime().ToString(),
                (n.Live_Indicator == true ? "live" : "not responding") + (n.Primary_Indicator == true ? ", primary" : "")
            )),
            new AhTableRow(new AhTableCell("No nodes have registered") { ColumnSpan = 5 }) { Visible = nodes.Count == 0 }
        );

        // ChangeAvailabilityPage receives !highAvailability, the mode to switch to: with the flag
        // on it gets false and the label reads "Turn Off High Availability".
        this.MainContent.Add(
            new SimpleAdministrationBanner(this.Title),
            new ContentContainer(
                InfoBox.Info($"High availability is {(highAvailability ? "on: the nodes share the work and take over from each other" : "off: one node does the work")}."),
                table,
                new ActionButtonContainer(
                    new OpenModalButtonLink(AddManualNode.BuildUrl(), "Add Node"),
                    new OpenModalButtonLink(ConfigureFailOver.BuildUrl(), "Configure Failover"),
                    new OpenModalButtonLink(ChangeAvailabilityPage.BuildUrl(!highAvailability), highAvailability ? "Turn Off High Availability" : "Turn On High Availability")
                )
            )
        );
    }
}
