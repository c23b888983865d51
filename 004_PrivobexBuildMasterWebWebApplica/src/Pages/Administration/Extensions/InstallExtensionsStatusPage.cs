/*
 * Modal page that shows the progress of the updater held in ExtensionUpdater.Current. It renders a
 * Knockout container whose script entry point receives two Ajax URLs. One URL returns the latest
 * status snapshot, and the other reloads extensions in this web process.
 */
using System;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;

[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
[PageTitle("Install Extensions")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[CanonicalUrl("/administration/extensions/install/status")]
internal sealed class InstallExtensionsStatusPage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<InstallExtensionsStatusPage>();

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new KnockoutContainer(this)
            {
                EntryPoint = "InstallExtensionsStatusPage.Init",
                InputArguments = new
                {
                    getUpdateStatusUrl = Ajax.GetUrl(new Func<object?>(GetUpdateStatus)),
                    restartWebUrl = Ajax.GetUrl(new Action(RestartWeb))
                }
            }
        );
    }

    [AjaxMethod]
    private static object? GetUpdateStatus()
    {
        // Current is read once, so every field below comes from the same updater even if another
        // Install replaces it meanwhile.
        var updater = ExtensionUpdater.Current;
        // Null means no install has been started in this process.
        if (updater == null)
            return null;

        // Here success means the updater has finished, not that it worked; the class object marks
        // error or success from Error alone.
        return new { message = updater.LatestMessage, @class = new { error = updater.Error, success = !updater.Error }, success = updater.Done };
    }

    [AjaxMethod]
    private static void RestartWeb() => ExtensionsManager.Reload();

    protected override void AddSideBySideResources() => this.IncludeClientResource(new JavascriptResource("~/Pages/Administration/Extensions/InstallExtensionsStatusPage.cs.js"));
}
