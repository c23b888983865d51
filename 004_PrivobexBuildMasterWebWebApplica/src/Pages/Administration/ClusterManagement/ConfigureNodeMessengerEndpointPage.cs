/*
 * Provides a modal admin page that edits the messenger endpoint address stored for one cluster
 * node, picked by the ClusterNodeId query-string argument. On build it finds the node, returning
 * 404 if none matches, and fills a text input with the stored address. The Save postback writes
 * the trimmed input back for that id. If the current messenger is an aggregate client, Save then
 * has it refresh. Finally it closes the modal and refreshes the parent page.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ClusterManagement;

[ModalPage]
[PageTitle("Configure Node Messenger Endpoint")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
[CanonicalUrl("/administration/cluster/configure-node-messenger-endpoint")]
internal sealed class ConfigureNodeMessengerEndpointPage : BuildMasterSimplePage
{
    [QueryStringArgument]
    public int ClusterNodeId { get; set; }

    public static string BuildUrl(int clusterNodeId) => HttpArgumentProvider.BuildUrl<ConfigureNodeMessengerEndpointPage>(Arg(nameof(ClusterNodeId), clusterNodeId));

    protected override void CreateChildControls()
    {
        // Every node from ClusterNodes_GetNodes is scanned in memory for a matching id, and a
        // missing id becomes a 404 instead of an empty form.
        var node = DB.ClusterNodes_GetNodes("S").FirstOrDefault(n => n.ClusterNode_Id == this.ClusterNodeId);
        if (node == null)
            throw new HttpException(404, "Cluster node not found.");

        var txtEndpointAddress = new AhTextInput
        {
            Value = node.MessengerEndpointAddress_Text,
            Placeholder = node.GetMessengerEndpoint(true)
        };

        this.MainContent.Add(
            InfoBox.Info(
                new P("Changing the messenger endpoint address for a node will override any global configuration. You may need to restart the service node after changing this value for it to take effect.")
            ),
            new SlimFormField("Messenger endpoint address:", txtEndpointAddress),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    async () =>
                    {
                        // The write is keyed by the query-string ClusterNodeId rather than the
                        // node object loaded when the page was built.
                        DB.ClusterNodes_SetMessengerEndpoint(this.ClusterNodeId, AH.CoalesceString(txtEndpointAddress.Value.Trim()));

                        // Only an AggregateServiceMessengerClient is told to refresh here; with
                        // any other messenger the new address may not apply until the service node
                        // restarts, as the info box warns.
                        if (BuildMasterServiceMessenger.Messenger is AggregateServiceMessengerClient aggregateMessenger)
                            await aggregateMessenger.UpdateAsync(true);

                        // The modal closes only after the save and any refresh have finished, and
                        // the parent reloads so it shows the new address.
                        this.CloseModalWindow(refreshParent: true);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
