/*
 * Shows a modal that cancels an active release. The release comes from the ReleasePage model. If
 * it is missing or its status is not Active, only an error box is built. Otherwise the page builds
 * several controls: a reason text area, and a cancel button whose postback handler passes that
 * reason to the database cancel call and then closes the modal. It also adds a note shown only
 * when change scripts exist, a purge link, and a close button that leaves the release active.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    [Privobex.Web.PageFree.ModalPage]
    [Privobex.Web.PageFree.CanonicalUrl("/releases/cancel-release")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Releases_ManageRelease)]
    internal sealed class CancelReleasePage : ReleasePage
    {
        public static string BuildUrl(int releaseId) => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<CancelReleasePage>(Privobex.Web.PageFree.SimplePageBase.Arg("ReleaseId", releaseId));

        protected override void CreateChildControls()
        {
            var release = ReleaseModel.Release;
            // The null-conditional lets the title be built even when no release was loaded;
            // concatenating null leaves just the prefix.
            this.Title = "Cancel Release " + release?.Release_Name;
            // A null release also fails this comparison, so the else branch can use release
            // without further null checks.
            if (release?.ReleaseStatus_Name != "Active")
            {
                this.MainContent.Add(InfoBox.Error("Cannot cancel a release that is not active."));
            }
            else
            {
                var txtReason = new AhTextArea
                {
                    Rows = 5,
                    Placeholder = "Unspecified",
                    MaxLength = 500
                };
                var btnCancel = new PostBackButtonLink
                {
                    InnerText = "Cancel Release " + release.Release_Name,
                    Class = "button solid orange",
                    Click = () =>
                    {
                        // Runs on postback, so txtReason.Value holds the text submitted with the
                        // form at the moment the button is clicked.
                        DB.Releases_CancelRelease(release.Application_Id, release.Release_Number, txtReason.Value);
                        this.CloseModalWindow();
                    }
                };

                // Only whether any row comes back matters here; the result sets the Visible flag
                // of the change-script note below.
                var hasChanges = DB.DatabaseChangeScripts_GetChangeScripts(release.Application_Id, release.Release_Number, Privobex.Data.YNIndicator.No, 1).Any();

                this.MainContent.Add(
                    new SlimFormField("Cancellation reason:", txtReason),
                    new InfoBox(InfoBoxType.Information, new P("Change scripts and configuration files for this release will remain active and will be deployed with your next release unless you explicitly delete them.")) { Visible = hasChanges },
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(
                            new ButtonLink(PurgeReleasePage.BuildUrl(release.Release_Id), "Purge Release...")
                            {
                                Class = "button solid red"
                            }
                        )
                        {
                            // Hides the purge link unless the current user can perform the
                            // manage-release task.
                            Visible = WebUserContext.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.Releases_ManageRelease)
                        },
                        btnCancel,
                        new CloseModalButtonLink { InnerText = "Keep Active" }
                    )
                );
            }
        }
    }
}
