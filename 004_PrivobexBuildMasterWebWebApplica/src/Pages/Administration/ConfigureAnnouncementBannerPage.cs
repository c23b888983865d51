/*
 * Modal admin page that edits the announcement banner text and its UTC expiry, both held in
 * BuildMasterConfig.Web. The form is filled with the current values. Its Save postback writes both
 * values back, invalidates the configuration cache and closes the modal, refreshing the page
 * behind it.
 */
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration
{
    [ModalPage]
    [PageTitle("Announcement Banner Configuration")]
    [CanonicalUrl("/administration/announcement-banner")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    internal sealed class ConfigureAnnouncementBannerPage : BuildMasterSimplePage
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ConfigureAnnouncementBannerPage>();
        }

        protected override void CreateChildControls()
        {
            var txtBannerText = new AhTextInput
            {
                Value = BuildMasterConfig.Web.AdminBannerMessage,
                Placeholder = "(do not show a banner)"
            };
            // A null expiry stays null through the ?. call, so the box starts empty and shows its
            // placeholder instead of a date.
            var txtBannerExpiry = new AhTextInput
            {
                Value = BuildMasterConfig.Web.AdminBannerExpiry?.ToString(),
                Placeholder = "does not expire"
            };

            this.MainContent.Add(
                new InfoBox(default(InfoBoxType), "This text will be shown at the top of all pages until the the expiry is reached."),
                new SlimFormField("Banner Text:", txtBannerText),
                new SlimFormField("Expiry (UTC):", txtBannerExpiry),
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () => {
                        BuildMasterConfig.Web.AdminBannerMessage = txtBannerText.Value;
                        // The typed expiry text goes through AH.ParseDate before it is stored,
                        // rather than being kept as text.
                        BuildMasterConfig.Web.AdminBannerExpiry = AH.ParseDate(txtBannerExpiry.Value);
                        // The cache is invalidated only after both values are written, so the next
                        // configuration read picks up the new message and expiry together.
                        BuildMasterConfig.InvalidateCache();
                        this.CloseModalWindow(refreshParent: true);
                    }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
