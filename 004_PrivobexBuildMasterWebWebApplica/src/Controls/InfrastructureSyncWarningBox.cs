/*
 * Warns users who can manage infrastructure that servers, roles and environments come from
 * automatic synchronization and must be edited at the external source. A button lets them turn the
 * banner off through the HideBanner AJAX method.
 */
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal sealed class InfrastructureSyncWarningBox : InfoBox
{
    public InfrastructureSyncWarningBox()
    {
        // The box shows only when all three conditions hold: sync is enabled, the banner has not
        // been dismissed, and the current user may manage infrastructure.
        this.Visible = BuildMasterConfig.InfrastructureSync.Enabled
            && BuildMasterConfig.InfrastructureSync.ShowBanner
            && Privobex.BuildMaster.Web.Security.WebUserContext.CanPerformTask(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure);
        this.BoxType = InfoBoxType.Warning;
        this.Controls.Add(
            new P("Automatic infrastructure synchronization is enabled, therefore servers, roles, and environments are automatically synchronized from an external source and must be edited there. Visit the ", new A(AdministrationOverviewPage.BuildUrl(), "Administration Overview page"), " to modify synchronization settings."),
            new ActionButtonContainer(new ActionButtonLink(ActionHandlerDirective.Create(HideBanner), "Don't Show Again"))
        );
    }

    [AjaxMethod]
    private static void HideBanner()
    {
        // Privileges are checked again here because the AJAX request arrives separately from
        // rendering. The flag cleared here is the one the constructor reads, so later boxes stay
        // hidden for any user.
        Privobex.BuildMaster.Web.Security.WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure);
        BuildMasterConfig.InfrastructureSync.ShowBanner = false;
    }
}
