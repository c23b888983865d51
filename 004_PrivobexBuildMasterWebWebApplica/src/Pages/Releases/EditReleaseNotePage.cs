/*
 * Renders a modal form for creating or editing a text note attached either to a release or to a
 * single build, and saves it on post-back. The query-string arguments choose the mode: a positive
 * SequenceNumber means edit, and a present ReleaseId makes it a release note rather than a build
 * note. CreateChildControls loads the existing note or the parent release or build, and checks the
 * manage-release privilege against that item's application. It then builds the form, whose Save
 * handler writes through the matching DB call and closes the modal.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using PrivobexSdk = Privobex.Security;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    [ModalPage]
    [CanonicalUrl("/releases/edit-note")]
    internal sealed class EditReleaseNotePage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument(IsOptional = true)]
        public int? ReleaseId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? BuildId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? SequenceNumber { get; set; }

        public static string BuildUrl(int? releaseId, int? buildId = null, int? sequenceNumber = null)
        {
            return BuildUrl<EditReleaseNotePage>(Arg("ReleaseId", releaseId), Arg("BuildId", buildId), Arg("SequenceNumber", sequenceNumber));
        }

        protected override void CreateChildControls()
        {
            // A null SequenceNumber compares as false here, so null, zero or negative values all
            // mean create.
            bool editing = this.SequenceNumber > 0;
            this.Title = (editing ? "Edit" : "Create") + " Note";

            // Loaded up front because the build list, the create branch and the Save handler all
            // reuse it.
            var release = this.ReleaseId == null ? null : new ReleaseModel(this.ReleaseId.Value).Release;

            var ddlBuild = new SelectList();
            ddlBuild.Items.Add(new SelectListItem("(none)", string.Empty));
            if (this.ReleaseId != null)
            {
                // Only release notes get a build choice; that release's builds are ordered by
                // status name and then by build sequence.
                ddlBuild.Items.AddRange(
                    DB.Builds_GetBuilds(release?.Application_Id, release?.Release_Number, null)
                    .OrderBy(b => b.BuildStatus_Name)
                    .ThenBy(b => b.Build_Sequence)
                    .Select(b => new SelectListItem(b.Build_Number, b.Build_Id.ToString(), false, b.BuildStatus_Name))
                );
            }

            var txtNotes = new AhTextArea { Rows = 8, Required = true };

            string target;
            if (editing)
            {
                // ReleaseId decides whether a build note or a release note is read; a missing note
                // becomes a 404 rather than an empty form.
                var note = this.ReleaseId == null ? (INoteData?)DB.Builds_GetBuildNote(this.BuildId, this.SequenceNumber) : (INoteData?)DB.Releases_GetReleaseNote(this.ReleaseId, this.SequenceNumber);
                if (note == null)
                    throw new Privobex.Web.HttpException(404, "Release note not found.");

                ddlBuild.SelectedValue = note.Build_Id.ToString();
                txtNotes.Value = note.Notes_Text;
                // Release notes show the release name, while build notes show the build number
                // with a leading "#", such as "#12".
                target = this.ReleaseId != null ? note.Release_Name : "#" + note.Build_Number;
                // Editing checks Releases_ManageRelease against the note's own application, while
                // creating checks Releases_ManageRelease.
                WebUserContext.ValidatePrivileges(PrivobexSdk.BuildMasterSecuredTask.Releases_ManageRelease, applicationId: note.Application_Id);
            }
            else if (this.ReleaseId != null)
            {
                ddlBuild.SelectedValue = this.BuildId.ToString();
                target = release!.Release_Name;
                WebUserContext.ValidatePrivileges(PrivobexSdk.BuildMasterSecuredTask.Releases_ManageRelease, applicationId: release.Application_Id);
            }
            else
            {
                // With no ReleaseId and no positive SequenceNumber, BuildId must be supplied or
                // .Value throws.
                var build = new BuildModel(this.BuildId!.Value).Build;
                target = "#" + build.Build_Number;
                WebUserContext.ValidatePrivileges(PrivobexSdk.BuildMasterSecuredTask.Releases_ManageRelease, applicationId: build.Application_Id);
            }

            var btnSave = new PostBackButtonLink("Save Note", () =>
            {
                // Stops the save when page validation fails, for example when the required notes
                // box is empty.
                if (!this.IsValid) 
                    return;

                // SequenceNumber is passed through so an edit updates that note; for build notes
                // the dropdown is hidden and not read.
                if (this.ReleaseId != null)
                    DB.Releases_CreateOrUpdateReleaseNote(release!.Release_Id, txtNotes.Value, AH.ParseInt(ddlBuild.SelectedValue), this.SequenceNumber);
                else
                    DB.Builds_CreateOrUpdateBuildNote(this.BuildId, txtNotes.Value, this.SequenceNumber);

                this.CloseModalWindow();
            });

            // The visibility flags show either the release name plus the build picker, or only the
            // build label.
            this.MainContent.Add(
                new SlimFormField("Release:", new LiteralHtml(target, true)) { Visible = this.ReleaseId != null },
                new SlimFormField("Build:", ddlBuild) { Visible = this.ReleaseId != null },
                new SlimFormField("Build:", new LiteralHtml(target, true)) { Visible = this.ReleaseId == null },
                new SlimFormField("Notes:", txtNotes),
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }

        /// <summary>
        /// Privilege checks happen in CreateChildControls instead, once the application of the
        /// note, release or build is known.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
