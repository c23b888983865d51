/*
 * Renders the admin page for the customer experience program setting: a dropdown preset to the
 * stored value, an info box describing the current state and a save button. Saving writes the
 * chosen value to the diagnostics configuration, flags both the web site and the service for
 * restart, and redirects back to this page so it redraws from the stored value.
 */
using Privobex.BuildMaster;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ErrorLogs
{
    [PageTitle("Customer Experience & Improvement Program")]
    [CanonicalUrl("/administration/ceip")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    internal sealed class CeipPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<CeipPage>();

        protected override void CreateChildControls()
        {
            // The option values are the stored integers: 0 means off with a homepage opt-in
            // prompt, -1 means off with no prompt, and 1 means on.
            var ddlCeip = new SelectList(
                new SelectListItem("Disabled (show opt-in notification on homepage)", "0"),
                new SelectListItem("Disabled (hide opt-in notification, no data collected)", "-1"),
                new SelectListItem("Enabled (data collected)", "1")
            );

            // The stored integer's string form selects the matching option, so a stored -1 picks
            // the second entry.
            ddlCeip.SelectedValue = BuildMasterConfig.Diagnostics.CeipEnabled.ToString();

            var btnSave = new Privobex.Web.Controls.ButtonLinks.PostBackButtonLink(
                "Save CEIP Enrollment Setting", 
                () => {
                    int value = int.Parse(ddlCeip.SelectedValue);

                    BuildMasterConfig.Diagnostics.CeipEnabled = value;
                    // Both restart flags are set because, as the page's own note says, the change
                    // takes effect only after the site and the service restart.
                    BuildMasterConfig.Service.RestartRequested = true;
                    BuildMasterConfig.Web.RestartRequested = true;

                    // Redirecting after the post loads the page again, so the info box and the
                    // dropdown reflect the value just saved.
                    this.RedirectAndCompleteRequest(CeipPage.BuildUrl());
                }
            );

            this.MainContent.Add(
                new SimpleAdministrationBanner("Customer Experience & Improvement"),
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Log Messages", DiagnosticCenterPage.BuildUrl(), false),
                        new Tab("Customer Experience & Improvement", CeipPage.BuildUrl(), true)
                    ),
                    CreateInfoBox(),
                    new SlimFormField("CEIP enrollment:", ddlCeip),
                    new ActionButtonContainer(btnSave)
                )
            );
        }

        /// <summary>
        /// The link opens in a new window, and callers may replace the default link text.
        /// </summary>
        private static A buildLink(string text = "Customer Experience Improvement Program (CEIP)") => new A("https://vendor.example/support/documentation/various/ceip/overview?utm_source=buildmaster&utm_medium=product&utm_campaign=buildmaster6", text) { Target = "_blank" };

        private static InfoBox CreateInfoBox()
        {
            InfoBoxType boxType;
            object[] boxHtml;

            // Picks the box style and wording from the stored value. A value of 1 gives a success
            // box and -1 an information box. Any other value, including 0, gives a neutral box
            // that also mentions the home page message.
            if (BuildMasterConfig.Diagnostics.CeipEnabled == 1)
            {
                boxType = InfoBoxType.Success;
                boxHtml = new object[] { "This installation of ", SDK.ProductName, " is enrolled in the ", buildLink(), "." };
            }
            else if (BuildMasterConfig.Diagnostics.CeipEnabled == -1)
            {
                boxType = InfoBoxType.Information;
                boxHtml = new object[] { "This installation of ", SDK.ProductName, " is ", new B("not"), " enrolled in the ", buildLink(), "." };
            }
            else
            {
                boxType = InfoBoxType.Neutral;
                boxHtml = new object[] { "This installation of ", SDK.ProductName, " is ", new B("not"), " enrolled in the ", buildLink(), " and a message will be shown on the ", SDK.ProductName, " home page." };
            }

            // In the first paragraph, the state sentence from boxHtml is followed by a prompt to
            // change the setting. The second paragraph passes the documentation address itself as
            // the link's visible text.
            return new InfoBox(
                new P(boxHtml, " You can change this setting below."),
                new P("For more information on what data is collected, how it is handled, and other frequently asked questions, visit the documentation on the Privobex website: ", buildLink("https://vendor.example/support/documentation/various/ceip/overview")),
                new P(new B("Note: "), "If this setting is changed, the web site and Windows service must be restarted in order to take effect.")
            )
            {
                BoxType = boxType,
            };
        }
    }
}
