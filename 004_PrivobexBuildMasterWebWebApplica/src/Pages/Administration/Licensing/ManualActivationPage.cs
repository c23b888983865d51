/*
 * Shows a modal that guides an admin through manual activation. The raw license key and the
 * machine UID appear in read-only inputs that select all their text on click, ready for copying
 * into the licensing site. The activation code returned by that site is pasted back into a text
 * area. Save hands the code to `LicensingInformation.SetActivationCode`. On success the modal
 * closes; if the call throws, a hidden error box is revealed and the dialog stays open.
 */
using Privobex.BuildMaster.Licensing;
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
[ModalPage(MinimumWidth = 660, MinimumHeight = 500)]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
[PageTitle("Manual Activation Required")]
[CanonicalUrl("/administration/licensing/manual-activation")]
internal sealed class ManualActivationPage : BuildMasterSimplePage
{
    /// <summary>
    /// Builds this page's URL from its type through the argument provider.
    /// </summary>
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<ManualActivationPage>();
    }

    protected override void CreateChildControls()
    {
        // The pasted code is required; unlike the change-key page, it is passed on untrimmed.
        var txtActivationCode = new AhTextArea
        {
            Required = true,
            Placeholder = "Paste activation code here.",
            Rows = 4,
            Width = 400
        };

        // The error box is built hidden and becomes visible only from the Save handler's catch, so
        // it appears only after a failed postback.
        var ctlInvalidCode = InfoBox.Error(
            new P("The activation code does not appear to be valid. If you are sure this is a valid code, please contact Privobex support.")
        );
        ctlInvalidCode.Visible = false;

        var btnSave = new PostBackButtonLink
        {
            InnerText = "Save",
            Click = () =>
            {
                // `CloseModalWindow` sits inside the try, so a failure skips it. The bare catch
                // treats every exception from `SetActivationCode` alike, showing the same
                // invalid-code message whatever the cause.
                try
                {
                    LicensingInformation.SetActivationCode(txtActivationCode.Value);
                    CloseModalWindow();
                }
                catch
                {
                    ctlInvalidCode.Visible = true;
                }
            }
        };

        // The error box is added first so it appears above the instructions. The key and UID are
        // attribute-encoded before being placed into raw HTML, so quotes or angle brackets in them
        // stay inside the value attribute. The onclick handler uses jQuery to select the whole
        // value for copying.
        this.MainContent.Add(
            ctlInvalidCode,
            InfoBox.Info(
                new P("There was a problem with automatic activation. Please follow the steps below to activate BuildMaster manually.")
            ),
            new StyledTable
            {
                new StyledTableRow(
                    new StyledTableCell(new B("Step 1")) { Width = 70 },
                    new StyledTableCell("Log in to ", new A("my.privobex.com") { Href = "https://my.privobex.com/?utm_source=BuildMaster&utm_medium=product&utm_content=activation&utm_campaign=BuildMaster6", Target = "_blank" }, " and click the Manually Activate License Key button.")
                ),
                new StyledTableRow(
                    new B("Step 2"),
                    new StyledTableCell(
                        new P("Paste this license key into the license key field:"),
                        new Div(
                            new LiteralHtml($"<input type=\"text\" style=\"width:300px;font-size:11px;\" value=\"{System.Web.HttpUtility.HtmlAttributeEncode(LicensingInformation.Current.RawLicenseKey)}\" readonly=\"readonly\" onclick=\"$(this).select();\" />")
                        )
                    )
                ),
                new StyledTableRow(
                    new B("Step 3"),
                    new StyledTableCell(
                        new P("Paste this machine UID into the machine UID field:"),
                        new Div(
                            new LiteralHtml($"<input type=\"text\" style=\"width:300px;font-size:11px;\" value=\"{System.Web.HttpUtility.HtmlAttributeEncode(LicenseValidator.MachineUID)}\" readonly=\"readonly\" onclick=\"$(this).select();\" />")
                        )
                    )
                ),
                new StyledTableRow(
                    new B("Step 4"),
                    new StyledTableCell(
                        new P("Click the Get Activation Code button and paste the resulting code here:"),
                        new Div(txtActivationCode)
                    )
                ),
                new StyledTableRow(
                    new B("Step 5"),
                    new StyledTableCell(
                        new P("Click the Save button to close this dialog.")
                    )
                )
            },
            new Layout.ActionButtonContainer(
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }
}
