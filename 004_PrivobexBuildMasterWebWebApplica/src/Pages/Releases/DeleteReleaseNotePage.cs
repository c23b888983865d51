/*
 * Shows a confirmation modal that deletes one note, chosen by sequence number, from a release,
 * from a build, or from both when both ids are given. Privilege validation checks
 * Releases_ManageRelease against the application of each supplied release and build. When neither
 * id is given, the button only closes the modal and no privilege check is made.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases;

[ModalPage, PageTitle("Delete Note"), CanonicalUrl("/releases/delete-note")]
internal sealed class DeleteReleaseNotePage : BuildMasterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument(IsOptional = true)]
    public int? ReleaseId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? BuildId { get; set; }
    /// <summary>
    /// Required, unlike the ids. The same sequence number is used for the release note and the
    /// build note.
    /// </summary>
    [QueryStringArgument]
    public int SequenceNumber { get; set; }

    public static string BuildUrl(int sequenceNumber, int? releaseId = null, int? buildId = null) => HttpArgumentProvider.BuildUrl<DeleteReleaseNotePage>(
        SimplePageBase.Arg(nameof(ReleaseId), releaseId),
        SimplePageBase.Arg(nameof(BuildId), buildId),
        SimplePageBase.Arg(nameof(SequenceNumber), sequenceNumber)
    );

    protected override void CreateChildControls()
    {
        var deleteButton = new PostBackButtonLink()
        {
            InnerText = "Yes, delete note"
        };
        // The two deletes are independent, so with both ids set, the note with this sequence
        // number is removed from the release and from the build.
        deleteButton.Click = () =>
        {
            if (this.ReleaseId != null)
                DB.Releases_DeleteReleaseNote(this.ReleaseId, this.SequenceNumber);
            if (this.BuildId != null)
                DB.Builds_DeleteBuildNote(this.BuildId, this.SequenceNumber);
            // Closes without a target URL after deleting.
            this.CloseModalWindow();
        };

        this.MainContent.AddRange(
            new InfoBox(InfoBoxType.Warning, new P("Are you sure you want to delete this note?")),
            new ActionButtonContainer(
                deleteButton,
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Managing releases is required in the application of the release and of the build whose note is deleted.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
        if (this.ReleaseId != null)
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Releases_ManageRelease, applicationId: DB.Releases_GetReleaseSlimById(this.ReleaseId)?.Application_Id);
        if (this.BuildId != null)
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Releases_ManageRelease, applicationId: DB.Builds_GetBuildById(this.BuildId)?.Application_Id);
    }
}
