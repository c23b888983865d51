/*
 * Shows a modal that requests a trial license key from an email address, a full name and an
 * edition choice. The click handler first turns the chosen edition back into the license-type
 * enum. It then awaits the remote key request and stores the returned key. Any exception in that
 * sequence is logged, the modal stays open and a hidden error box is revealed. On success the
 * modal closes.
 */
using Privobex.BuildMaster.Licensing;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Licensing;

[ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
[CanonicalUrl("/administration/licensing/request-license-key")]
[PageTitle("Request a License Key")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
[LicenseNotRequired]
internal sealed class RequestLicenseKeyPage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RequestLicenseKeyPage>();

    protected override void CreateChildControls()
    {
        // This box starts hidden. Only the catch block in the click handler makes it visible, so
        // it appears only after a failed request.
        InfoBox errorInfo = new(
          InfoBoxType.Error,
          new P("Unable to request a license key with the information provided.  Please verify your information is correct or request a key from ", new A("my.privobex.com") { Href = "https://my.privobex.com/?utm_source=otter&utm_medium=product&utm_campaign=otter3", Target = "_blank" }, ".")
        )
        { Visible = false };

        AhTextInput txtEmail = new AhTextInput()
        {
            Required = true
        };

        AhTextInput txtFullName = new AhTextInput() { Required = true };

        // Each item's value is the enum member's ToString(). This lets Enum.TryParse below
        // round-trip it back to the same license type.
        SelectList ddlEdition = new SelectList(
            new SelectListItem("BuildMaster Express", BuildMasterLicenseType.Express.ToString()),
            new SelectListItem("BuildMaster Enterprise (30 Day Trial)", BuildMasterLicenseType.Enterprise.ToString())
        );

        PostBackButtonLink btnSet = new PostBackButtonLink
        {
            InnerText = "Request a License Key",
            ClickAsync = async () =>
            {
                try
                {
                    // Parsing fails only for posted text that is neither an enum name nor a
                    // number. The throw sends that case into the same catch, so the user sees the
                    // error box.
                    if (
                      !Enum.TryParse(ddlEdition.SelectedValue, out BuildMasterLicenseType licenseType)
                    )
                    {
                        throw new InvalidOperationException("Unknown License type");
                    }

                    string? newKey;

                    newKey = await LicensingInformation.RequestTrialKeyAsync(
                      txtEmail.Value?.Trim(),
                      txtFullName.Value?.Trim(),
                      licenseType
                    );

                    // The key is stored and the user-context cache invalidated only when the
                    // returned key differs from the current one. Receiving the same key again
                    // changes nothing.
                    if (newKey != BuildMasterConfig.Licensing.Key)
                    {
                        BuildMasterConfig.Licensing.SetKey(newKey);
                        Privobex.BuildMaster.Web.Security.WebUserContext.InvalidateCache();
                    }

                    CloseModalWindow();
                }
                catch (Exception ex)
                {
                    // The short message is logged at error level under the "Licensing" category,
                    // with the full exception text (including the stack trace) as details.
                    Privobex.Diagnostics.Logger.Log(Privobex.Diagnostics.MessageLevel.Error, ex.Message, "Licensing", ex.ToString());
                    errorInfo.Visible = true;
                }
            }
        };

        this.MainContent.AddRange(
            new InfoBox(
                InfoBoxType.Information,
                new P("This will request a new BuildMaster Free or Enterprise (30 Day Trial) key to be used in BuildMaster immediately.  You can also request a key from ", new A("my.privobex.com") { Href = "https://my.privobex.com/?utm_source=buildmaster&utm_medium=product&utm_campaign=buildmaster7", Target = "_blank" }, ".") { IsIdRequired = false },
                new P("If you already have a license key, you can ", new A("enter a new license key here") { Href = ChangeLicenseKeyPage.BuildUrl() }, ".") { IsIdRequired = false }
            ),
            errorInfo,
            new SlimFormField("Email Address:", txtEmail),
            new SlimFormField("Full Name:", txtFullName),
            new SlimFormField("License:", ddlEdition),
            new ActionButtonContainer(
                btnSet,
                new CloseModalButtonLink()
            )
        );
    }
}
