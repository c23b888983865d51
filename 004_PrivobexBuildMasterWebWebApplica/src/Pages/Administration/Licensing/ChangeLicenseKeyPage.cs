/*
 * Renders a modal form for editing the stored license key. The text input starts with the current
 * key. On the Save postback the trimmed input is compared with that key, and a new key is written
 * only when it differs; the web user cache is cleared after such a write. The modal closes after
 * every save, changed or not. The page carries `LicenseNotRequired` and requires the admin
 * configuration task.
 */
using System;
using Privobex.BuildMaster.Web.Security;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Layout = Privobex.Web.Controls.Layout;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Licensing;

[LicenseNotRequired]
[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
[PageTitle("Change License Key")]
[CanonicalUrl("/administration/licensing/change-license-key")]
internal sealed class ChangeLicenseKeyPage : BuildMasterSimplePage
{
    /// <summary>
    /// Builds this page's URL from its type through the argument provider; the licensing overview
    /// opens it as a modal link.
    /// </summary>
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<ChangeLicenseKeyPage>();
    }

    protected override void CreateChildControls()
    {
        // Prefilling with the stored key means an untouched Save takes the no-change path.
        // `Required` and the 200-character limit bound what can be posted.
        var txtLicenseKey = new AhTextInput
        {
            Value = BuildMasterConfig.Licensing.Key,
            Required = true,
            MaxLength = 200
        };
        var btnSave = new PostBackButtonLink
        {
            InnerText = "Save",
            Click = () =>
            {
                // Trimming makes a key pasted with surrounding spaces match the stored one. For
                // example, " ABC " becomes "ABC" and skips the write when "ABC" is already stored.
                var key = txtLicenseKey.Value.Trim();
                if (key != BuildMasterConfig.Licensing.Key)
                {
                    BuildMasterConfig.Licensing.SetKey(key);
                    WebUserContext.InvalidateCache();
                }

                // No validation happens here, so a wrong key is saved as typed; the info box below
                // warns that this disables most functions.
                CloseModalWindow();
            }
        };

        MainContent.Add(
            InfoBox.Info(
                new P(
                    "Setting an incorrect or invalid license key will immediately deactivate most functionality within BuildMaster. You can access your current license keys or request a new one at ",
                    new A("my.privobex.com")
                    {
                        Href = "https://my.privobex.com/?utm_source=BuildMaster&utm_medium=product&utm_content=license&utm_campaign=BuildMaster6",
                        Target = "_blank"
                    },
                    "."
                )
            ),
            new SlimFormField("License key:", txtLicenseKey),
            new Layout.ActionButtonContainer(
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }
}
