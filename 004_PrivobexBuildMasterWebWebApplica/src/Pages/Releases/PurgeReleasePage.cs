/*
 * Shows a modal confirmation for permanently purging a release's data, warning that this cannot be
 * undone and linking to the cancel page as the alternative that keeps history. The red button runs
 * the purge asynchronously, then closes the modal and sends the user to the application's
 * overview.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases;

[ModalPage]
[Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Releases_ManageRelease)]
[CanonicalUrl("/releases/purge")]
internal sealed class PurgeReleasePage : ReleasePage
{
  public static string BuildUrl(int releaseId)
  {
    return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<PurgeReleasePage>(
      Arg("ReleaseId", releaseId)
    );
  }

  protected override void CreateChildControls()
  {
    // Without a loaded release, the page renders no title, warning or buttons.
    var release = this.ReleaseModel.Release;
    if (release == null)
      return;

    this.Title = "Purge Release " + release.Release_Name;

    var btnPurge = new PostBackButtonLink()
    {
      InnerText = "Purge Release " + release.Release_Name,
      Class = "button solid red",
      ClickAsync = async () =>
      {
        // The purge is addressed by application id and release number, not by release id.
        await DB.Releases_PurgeReleaseDataAsync(release.Application_Id, release.Release_Number);
        // The modal closes only after the purge has completed, and it goes to the application
        // overview rather than back to a page for the purged release.
        this.CloseModalWindow(ApplicationOverviewPage.BuildUrl(release.Application_Id));
      }
    };

    // The warning links to cancelling as the choice that keeps historical data.
    this.MainContent.Add(
      InfoBox.Warning(
        new P("Purging a release will remove all associated data including change scripts, artifacts, etc. This cannot be undone."),
        new P(
          "If you wish to keep historical data for this release, you may ",
          new A(CancelReleasePage.BuildUrl(release.Release_Id), "cancel it"),
          " instead."
        )
      ),
      new ActionButtonContainer(
        btnPurge,
        new CloseModalButtonLink() { InnerText = "Cancel" }
      )
    );
  }
}
