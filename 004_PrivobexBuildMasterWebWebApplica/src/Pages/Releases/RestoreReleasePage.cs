/*
 * Modal page that restores a cancelled release. It first checks that the release exists and is
 * cancelled, then shows an explanation. It posts back a button that un-cancels the release in the
 * database and closes the modal. BuildUrl writes the ReleaseId argument that ReleasePage reads.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    [CanonicalUrl("/releases/restore-release")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_ManageRelease)]
    [ModalPage]
    internal sealed class RestoreReleasePage : ReleasePage
    {
        public static string BuildUrl(int releaseId)
        {
            return HttpArgumentProvider.BuildUrl<RestoreReleasePage>(Arg("ReleaseId", releaseId));
        }

        protected override void CreateChildControls()
        {
            var release = this.ReleaseModel.Release;
            // Both guards throw before any control is added, so an invalid release never shows the
            // form.
            if (release == null)
                throw new InvalidOperationException("No release to restore.");

            // The status check is an exact, case-sensitive match against "Cancelled". Any other
            // status is rejected.
            if (release.ReleaseStatus_Name != "Cancelled")
                throw new InvalidOperationException("Cannot restore a release that is not canceled.");

            this.Title = "Restore Release " + release.Release_Name;

            var info = new InfoBox(InfoBoxType.Information, new P("Restoring release " + release.Release_Name + " will restore the release to active status."));
            this.MainContent.Add(info);

            var restoreButton = new PostBackButtonLink
            {
                InnerText = "Restore Release " + release.Release_Name,
                ClickAsync = async () =>
                {
                    // The release is addressed by application id and release number, not by
                    // ReleaseId. The modal closes only after the awaited call completes.
                    await DB.Releases_UnCancelReleaseAsync(release.Application_Id, release.Release_Number);
                    this.CloseModalWindow(true);
                }
            };

            // Cancel uses a plain close-modal link with no postback, so nothing is written.
            this.MainContent.Add(new ActionButtonContainer(restoreButton, new CloseModalButtonLink()));
        }
    }
}
