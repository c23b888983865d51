/*
 * Edits the failover heartbeat and stale timer in a modal. Both inputs are seeded from
 * BuildMasterConfig.Service, and saving writes the parsed values back and closes the modal with a
 * parent refresh.
 */
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ClusterManagement;

[ModalPage]
[PageTitle("Configure Failover")]
[CanonicalUrl("/administration/cluster/configure-failover")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
internal sealed class ConfigureFailOver : BuildMasterSimplePage
{
    public static string BuildUrl() => BuildUrl<ConfigureFailOver>();

    protected override void CreateChildControls()
    {
        var txtStaleMinutes = new AhTextInput { Value = BuildMasterConfig.Service.FailoverStaleTimer.ToString(), Type = ValidationType.PositiveNumber };
        var txtHeartbeat = new AhTextInput { Value = BuildMasterConfig.Service.FailoverHeartbeat.ToString(), Type = ValidationType.PositiveNumber };

        var btnUpdate = new PostBackButtonLink("Save Configuration", () =>
        {
            // An empty or non-numeric value falls back to the defaults also named in the info
            // text: 5 minutes for the stale timer and 30 seconds for the heartbeat.
            BuildMasterConfig.Service.FailoverStaleTimer = AH.ParseInt(txtStaleMinutes.Value) ?? 5;
            BuildMasterConfig.Service.FailoverHeartbeat = AH.ParseInt(txtHeartbeat.Value) ?? 30;

            this.CloseModalWindow(refreshParent: true);
        });

        // The fields appear heartbeat first, even though the stale timer input is created first.
        // The info text advises against values below the 30-second and 5-minute defaults.
        this.MainContent.Add(
            new InfoBox(InfoBoxType.Information, "When High Availability mode is enabled, if the primary service node doesn't register a heartbeat after so many minutes, another service node ",
            "will take its place. You can change the default of 30 seconds / 5 minutes if you find failovers occurring too frequently. Lower than these values is not recommended."),
            new SlimFormField("Heartbeat (seconds):", txtHeartbeat),
            new SlimFormField("Stale timer (minutes):", txtStaleMinutes),
            new ActionButtonContainer(btnUpdate, new CloseModalButtonLink())
        );
    }
}
