/*
 * Modal that tries automatic license activation each time it builds its controls. It shows a
 * success box when activation returns and an error box with the exception message plus a link to
 * manual activation when it throws.
 */
using Privobex.BuildMaster.Web.Security;
using Privobex.Licensing;
using Privobex.BuildMaster.Licensing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Licensing;

/// <summary>
/// Asks the license server to activate the current key on this machine; when it cannot, offers
/// manual activation.
/// </summary>
[LicenseNotRequired]
[ModalPage(MinimumWidth = 500)]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
[PageTitle("Activate License")]
[CanonicalUrl("/administration/licensing/auto-activate")]
internal sealed class AutoActivatePage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AutoActivatePage>();

    protected override async Task CreateChildControlsAsync()
    {
        try
        {
            // Runs on every load of the modal, so reopening it makes a fresh attempt.
            await LicensingInformation.AutoActivateAsync();
            this.MainContent.Add(InfoBox.Success(new P("The license key is activated.")));
        }
        catch (Exception ex)
        {
            // Any exception type lands here; only its message is shown to the user.
            this.MainContent.Add(
                InfoBox.Error(new P("Automatic activation failed: " + ex.Message)),
                new P(new A(ManualActivationPage.BuildUrl(), "Activate manually..."))
            );
        }
    }
}
