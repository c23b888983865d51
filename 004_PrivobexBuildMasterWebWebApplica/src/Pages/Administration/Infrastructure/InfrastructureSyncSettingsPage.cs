/*
 * Edits the automatic infrastructure sync configuration: whether sync is enabled, whether it runs
 * in dry-run mode, and which secure resource identifies the remote host. Controls are initialized
 * from BuildMasterConfig.InfrastructureSync, and Save writes them straight back to that
 * configuration before closing the modal. Only secure resources of the BuildMaster or Otter
 * resource types can be chosen. When none exist, the dropdown is hidden and a warning links to the
 * secure-resource list instead.
 */
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Extensions.SecureResources;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Infrastructure;

[ModalPage(Width = 600, Height = 400)]
[PageTitle("Automatic Infrastructure Sync Settings")]
[CanonicalUrl("/administration/infrastructure/sync-settings")]
[SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
internal sealed class InfrastructureSyncSettingsPage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<InfrastructureSyncSettingsPage>();

    protected override void CreateChildControls()
    {
        // Each option shows the resource's Name but stores its QualifiedName. The saved
        // SecureResourceName uses the same form, which is how it preselects the current choice.
        var ctlSecureResources = new Select(
            SDK.GetSecureResources()
                .Where(c => c.InstanceType == typeof(BuildMasterSecureResource) || c.InstanceType == typeof(OtterSecureResource))
                .Select(c => new Option(c.Name, c.QualifiedName))
        )
        {
            SelectedValue = BuildMasterConfig.InfrastructureSync.SecureResourceName
        };

        var chkEnabled = new AhCheckboxInput
        {
            LabelText = "Enabled - automatically synchronize infrastructure from an external BuildMaster/Otter host",
            Checked = BuildMasterConfig.InfrastructureSync.Enabled
        };

        var chkDryRunMode = new AhCheckboxInput
        {
            LabelText = "Enabled - do not save any changes during synchronization",
            Checked = BuildMasterConfig.InfrastructureSync.DryRun
        };

        var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };

        var updateButton = new PostBackButtonLink("Save", () =>
        {
            // The banner flag follows the Enabled checkbox, so enabling sync also turns the banner
            // on and disabling sync turns it off.
            BuildMasterConfig.InfrastructureSync.ShowBanner = chkEnabled.Checked;
            BuildMasterConfig.InfrastructureSync.Enabled = chkEnabled.Checked;
            BuildMasterConfig.InfrastructureSync.DryRun = chkDryRunMode.Checked;
            BuildMasterConfig.InfrastructureSync.SecureResourceName = ctlSecureResources.SelectedValue;
            this.CloseModalWindow(true, null, null);
        });

        // The Instance-to-sync field shows either the dropdown or the warning, depending on
        // whether any matching secure resource exists. The warning's link uses Target _top so it
        // navigates the whole window rather than the modal frame.
        this.MainContent.Add(
            ctlError,
            InfoBox.Info(new P("Infrastructure Synchronization will connect this BuildMaster instance to either a BuildMaster or Otter instance, pull configuration from that instance, and updates the infrastructure configuration as needed. See our", PrivobexDocsLink.InfrastructureSync("Infrastructure Synchronization Documentation"), " to learn more.")),
            new SlimFormField("Automatic sync:", chkEnabled),
            new SlimFormField("Instance to sync:",
                new Div(ctlSecureResources) { Visible = ctlSecureResources.Items.Count > 0 },
                new InfoBox("A BuildMaster or Otter ", new A(SecureResources.ListSecureResourcesPage.BuildUrl(), "secure resource") { Target = "_top" }, " is required.") { Visible = ctlSecureResources.Items.Count == 0, BoxType = InfoBoxType.Warning }
            ),
            new SlimFormField("Dry run mode:", chkDryRunMode),
            new ActionButtonContainer(
                updateButton,
                new CloseModalButtonLink()
            )
        );
    }
}
