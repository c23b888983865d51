/*
 * Opens a modal that switches one clustering setting on or off, chosen by a Y/N query argument:
 * service high availability when it is true, web load balancing when it is false. The page passes
 * its mode, the setting's current state and two AJAX endpoint URLs to a Knockout container driven
 * by a side-by-side script. ChangeMode writes the new value, restarts the process and waits one
 * second before returning 1000, and Ping just returns 1000.
 */
using System.Threading;
using static Privobex.BuildMaster.BuildMasterConfig;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ClusterManagement;

[Privobex.Web.PageFree.ModalPage(Width = 640, Height = 400)]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
[Privobex.Web.PageFree.CanonicalUrl("/administration/high-availability/configure")]
internal sealed class ChangeAvailabilityPage : BuildMasterSimplePage
{
    [YNQueryStringArgument]
    public bool HighAvailability { get; set; }

    public static string BuildUrl(bool highAvailability) => HttpArgumentProvider
        .BuildUrl<ChangeAvailabilityPage>(Arg("HighAvailability", highAvailability));

    protected override void CreateChildControls()
    {
        // The same flag that picks the title also picks which setting is read here and which one
        // ChangeMode writes.
        if (this.HighAvailability)
        {
            this.Title = "High Availability";
        }
        else
        {
            this.Title = "Load Balancing Configuration";
        }

        var isEnabled = this.HighAvailability
            ? BuildMasterConfig.Service.HighAvailabilityMode
            : BuildMasterConfig.Web.LoadBalancingMode;

        // The tuple is positional: mode flag, current state, a constant false, enterprise-edition
        // flag, then the ChangeMode and Ping URLs. Reordering it changes what the client script
        // gets at each position.
        this.MainContent.Add(
            new KnockoutContainer(this)
            {
                InputArguments = (
                    this.HighAvailability,
                    isEnabled,
                    false,
                    LicensingInformation.IsEnterpriseEdition,
                    Ajax.GetUrl(ChangeMode),
                    Ajax.GetUrl(Ping)
                )
            },
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }

    [AjaxMethod]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    private static object ChangeMode(bool highAvailability, bool enabled)
    {
        if (highAvailability)
        {
            BuildMasterConfig.Service.HighAvailabilityMode = enabled;
        }
        else
        {
            BuildMasterConfig.Web.LoadBalancingMode = enabled;
        }

        // The setting is written before the restart, so the restarted process reads the new value.
        // The one-second sleep holds the response back briefly after the restart is requested.
        RestartMan.RestartProcess();
        Thread.Sleep(1000);

        return 1000;
    }

    [AjaxMethod]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    public static object Ping() => 1000;

    protected override void AddSideBySideResources() => this.IncludeClientResource(new JavascriptResource("/pages/administration/clustermanagement/changeavailabilitypage.cs.js"));
}
