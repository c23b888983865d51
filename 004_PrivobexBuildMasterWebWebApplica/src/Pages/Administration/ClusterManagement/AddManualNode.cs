/*
 * Shows a modal form that records an extra cluster node entry on demand, without any component on
 * that server starting up. The entry is built from the running server's own cluster node
 * configuration, with the form's server name, IP address and node type layered on top, and some
 * fields swapped for fixed strings when their checkbox is cleared. When the button is clicked, the
 * configuration is serialized to XML, written with the node name and type code through the cluster
 * node create-or-update call, and the modal closes with a true result.
 */
using System;
using Privobex.BuildMaster.ClusterManagement;
using Privobex.BuildMaster.Data;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ClusterManagement;

[Privobex.Web.PageFree.ModalPage]
[Privobex.Web.PageFree.PageTitle("Manually Add Node")]
[Privobex.Web.PageFree.CanonicalUrl("/administration/cluster/add-node")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class AddManualNode : BuildMasterSimplePage
{
    /// <summary>
    /// The URL carries no arguments, since the form starts empty every time.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AddManualNode>();

    protected override void CreateChildControls()
    {
        // The only server-side rule on the name is that it differs from Environment.MachineName.
        // For example, on a host named BLD01, entering BLD01 fails with "Cannot register current
        // server name", and any other non-empty name passes.
        var txtServerName = new AhTextInput
        {
            Required = true,
            Placeholder = "e.g. FAKESV1",
            ServerValidate = value => value == Environment.MachineName
                ? new ValidationResults(false, "Cannot register current server name")
                : true
        };
        var txtIpAddress = new AhTextInput
        {
            Placeholder = "127.0.0.1",
        };
        // The placeholder shows the running server's OS version string as a hint, but nothing in
        // the form fills it in.
        var txtPlatform = new AhTextInput
        {
            Placeholder = Environment.OSVersion.ToString()
        };
        // The selected option's value, "W" or "S", is what gets stored as the node type code, not
        // the display text.
        Select ddlNodeType = new([
            new Option("Web", "W"),
            new Option("Service", "S")
        ]);
        var chkValidVersion = new AhCheckboxInput("Valid version")
        {
            Checked = true,
        };
        var chkValidAes = new AhCheckboxInput("AES key consistent")
        {
            Checked = true,
        };
        var chkValidMachineKey = new AhCheckboxInput("Machine key consistent")
        {
            Checked = true,
        };
        // Everything in this handler reads the controls' values only at click time, so it sees
        // what the user entered on postback.
        var register = new PostBackButtonLink("Register Node", () =>
        {
            var name = txtServerName.Value;
            var node = ddlNodeType.SelectedValue;

            var configuration = new ClusterNodeConfiguration()
            {
                ApplicationVersion = chkValidVersion.Checked ? ClusterNodeConfiguration.Current.ApplicationVersion : "1.0.0.0",
                InstalledExtensions = ClusterNodeConfiguration.Current.InstalledExtensions,
                IpAddresses = string.IsNullOrEmpty(txtIpAddress.Value) ? ClusterNodeConfiguration.Current.IpAddresses : new[] { txtIpAddress.Value },
                Platform = AH.CoalesceString(txtPlatform.Value, ClusterNodeConfiguration.Current.Platform),
                AesEncryptedValue = chkValidAes.Checked ? ClusterNodeConfiguration.Current.AesEncryptedValue : "uninclused"
            };

            // The node's configuration is stored as persisted-object XML text rather than as the
            // object itself.
            var serializedConfiguration = Persistence.SerializeToPersistedObjectXml(configuration);

            DB.ClusterNodes_CreateOrUpdate(name, node, serializedConfiguration);
            // The true argument is passed only after the database call returns, so a failing write
            // never closes the modal this way.
            this.CloseModalWindow(true);
        });

        this.MainContent.Add(
            new InfoBox("BuildMaster automatically registers nodes when a component (Web, Service) is started so you can see the health of your BuildMaster Cluster. Manually adding will show you what a cluster might look like if multiple nodes were registered."),
            new SlimFormField("Server name:", txtServerName),
            new SlimFormField("IP Address:", txtIpAddress),
            new SlimFormField("Platform:", txtPlatform),
            new SlimFormField("Node type:", ddlNodeType),
            new SlimFormField("Node options",
                new Div(chkValidVersion),
                new Div(chkValidAes),
                new Div(chkValidMachineKey)
            ),
            new ActionButtonContainer(
                new CloseModalButtonLink(),
                register
            )
        );
    }
}
