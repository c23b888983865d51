/*
 * Provides a modal admin page that asks for confirmation before reloading extensions. Its one
 * button calls ReloadExtensions, which asks the service to reload first and then reloads the web
 * process's own extensions. When both steps are done, the page closes the modal and refreshes the
 * parent.
 */
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;

[ModalPage(Height = 275)]
[Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
[CanonicalUrl("/administration/extensions/reload")]
[PageTitle("Reload Extensions")]
internal sealed class ReloadExtensionsPage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ReloadExtensionsPage>();

    protected override void CreateChildControls()
    {
        // The notice shows the configured ExtensionsPath in italics so the admin sees which folder
        // will be reloaded.
        this.MainContent.Add(
            new InfoBox(InfoBoxType.Information, "Reloading the extensions will clear the loaded extensions, clear the extensions cache, and then reload the extensions stored in \"", new I(BuildMasterConfig.Extensions.ExtensionsPath), "\"."),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Reload Extensions",
                    () =>
                    {
                        // The reload runs synchronously inside the postback, so the modal stays
                        // open until the service call returns or fails and the local reload
                        // completes.
                        ReloadExtensions();

                        this.CloseModalWindow(refreshParent: true);
                    }
                ), new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Tells the service to reload its extensions (it may run in another process), then reloads the web process's own;
    /// the extension upload and delete pages reload through it too.
    /// </summary>
    internal static void ReloadExtensions()
    {
        try
        {
            // Any exception from the service call is caught and logged as a warning. The local
            // reload below therefore still runs, and the caller never sees the service failure.
            BuildMasterServiceMessenger.ReloadExtensions();
        }
        catch (System.Exception ex)
        {
            Logger.Warning("Service could not be restarted in a timely manner; you may need to restart the service manually to use the updated extensions. The error is: " + ex.Message);
        }

        // The web process reloads its own extensions whether or not the service call succeeded.
        ExtensionsManager.Reload();
    }
}
