/*
 * A cancel button for the new-application modal: on click, an application still marked as draft
 * has its data purged and the cache invalidated, and then the modal closes, either refreshing the
 * parent page or going to the given URL or the application's overview page.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.BuildMaster.Web.WebApplication.Onboarding
{
    internal class CloseNewApplicationModalButtonLink : PostBackButtonLink
    {
        public CloseNewApplicationModalButtonLink(ApplicationId applicationId, string text = "Cancel", string? url = null)
        {
            // Skipping validation lets the button cancel even when the modal's form fields are
            // invalid or empty.
            this.CausesValidation = false;
            this.InnerText = text;
            this.Click = () =>
            {
                var application = ApplicationCache.GetApplication(applicationId);
                if (application?.IsDraft == true)
                {
                    DB.Applications_PurgeApplicationData(applicationId.Id);
                    ApplicationCache.Invalidate();

                    // If we're not redirecting to a new URL, we need to close the modal or else it will remain at the URL prohibited.
                    if (url == null)
                    {
                        this.Page.CloseModalWindow(refreshParent: true);
                        return;
                    }
                }

                // This runs for a missing or non-draft application, or for a purged draft when a
                // URL was given; the URL takes precedence over the overview page.
                this.Page.CloseModalWindow(url ?? ApplicationOverviewPage.BuildUrl(applicationId.Id));
            };
            this.Color = Privobex.Web.Controls.ButtonLinks.ButtonColor.LightBlue;
            this.Solid = false;
        }
    }
}
