/*
 * Renders a "Notes" panel for one release or for one build of a release. The constructor stores
 * the models, derives the application id, release and build numbers and a manage flag, and only
 * then fills the table from EnumerateRows, which reads all of those fields. EnumerateRows merges
 * release notes with build notes, filters them to the relevant builds, and yields one row per note
 * or a single placeholder row. The manage flag controls whether the add, edit and delete links are
 * visible, and every modal link re-renders only the notes table when it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal sealed class ReleaseNotes : SimplePageControl
{
    private readonly ReleaseModel? releaseModel;
    private readonly BuildModel? buildModel;
    private readonly int applicationId;
    private readonly string? releaseNumber;
    private readonly string? buildNumber;
    private readonly bool canManage;
    private readonly StyledTable tblReleaseNotes = new()
    {
        IsIdRequired = true
    };

    /// <summary>
    /// The release model comes from the build model, and the build model's number later restricts
    /// the notes to that one build.
    /// </summary>
    public ReleaseNotes(BuildModel model) : this(model.ReleaseModel!, model)
    {
    }
    /// <summary>
    /// With no build model, buildNumber stays null, so EnumerateRows keeps release-level notes plus
    /// notes for active and deployed builds.
    /// </summary>
    public ReleaseNotes(ReleaseModel model) : this(model, null)
    {
    }
    private ReleaseNotes(ReleaseModel? releaseModel, BuildModel? buildModel)
    {
        // With both models null, no field is set and no child control is added, so the control
        // renders nothing.
        if (releaseModel == null && buildModel == null)
            return;

        this.releaseModel = releaseModel;
        this.buildModel = buildModel;

        // The release's application wins, then the build's, then the global id; for example, a
        // null release model with a build in application 7 gives 7.
        this.applicationId = releaseModel == null ? buildModel?.Build.Application_Id ?? ApplicationId.Global.Id : releaseModel.Release.Application_Id;
        this.releaseNumber = releaseModel?.Release?.Release_Number;
        this.buildNumber = buildModel?.Build?.Build_Number;

        // Each supplied model must have status "Active", and a missing model does not block. The
        // user must also hold the manage-release task for that application.
        this.canManage =
            (this.releaseModel == null || this.releaseModel.Release?.ReleaseStatus_Name == "Active")
            && (this.buildModel == null || this.buildModel.Build.BuildStatus_Name == "Active")
            && WebUserContext.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.Releases_ManageRelease, applicationId: this.applicationId);

        // This must follow the field assignments above, because EnumerateRows reads releaseModel,
        // buildModel, buildNumber and canManage.
        this.tblReleaseNotes.Rows.AddRange(this.EnumerateRows());

        var addNoteLink = new ModalHyperLink
        {
            InnerText = "add",
            UpdateOnClose = new PartialRenderDirective(this.tblReleaseNotes)
        };
        // The new note is tied to the build whenever a build model was supplied.
        addNoteLink.Href = EditReleaseNotePage.BuildUrl(this.releaseModel?.ReleaseId, this.buildModel?.Build?.Build_Id);

        var container = new TitledContainer(
            new TitledContainerHeading(heading: "Notes", secondaryContent: new ActionButtonContainer(addNoteLink) { Visible = this.canManage }),
            this.tblReleaseNotes
        );
        container.Classes.Add("release-notes-container");
        this.Controls.Add(container);
    }

    private IEnumerable<StyledTableRow> EnumerateRows()
    {
        // ToList makes a new list, so appending build notes does not change the release model's
        // collection.
        var notes = this.releaseModel?.ReleaseNotes.OfType<INoteData>().ToList() ?? new List<INoteData>();

        // A null build model makes the lifted comparison false, so nothing is appended.
        if (this.buildModel?.BuildNotes.Count > 0)
            notes.AddRange(this.buildModel.BuildNotes.OfType<INoteData>());

        // if this is a specific build's notes, show only for that build
        if (!string.IsNullOrEmpty(this.buildNumber))
        {
            // The comparison ignores case, and a release-level note has a null Build_Number, which
            // never equals the build number, so it is dropped here.
            notes = notes.Where(n => string.Equals(this.buildNumber, n.Build_Number, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        else // show only active and deployed builds' notes
        {
            // Notes are kept only if they belong to a build in this set: the active builds plus
            // the deployed build.
            var buildsToShow = this.releaseModel?.ActiveBuilds.Select(b => b.Build_Id).ToHashSet();
            if (this.releaseModel?.DeployedBuild != null)
            {
                buildsToShow.Add(releaseModel.DeployedBuild.Build_Id);
            }
            // A note without a build id is a release-level note and is always kept in this branch.
            notes = notes.Where(n => n.Build_Id == null || buildsToShow.Contains((int)n.Build_Id)).ToList();
        }

        foreach (var note in notes)
        {
            // The first cell is the edit link, the second holds the author, text and times, and
            // the third is delete. "(edited …)" appears only when the modified time differs from
            // the created time. A build note's links carry no release id, and a release note's
            // delete link no build id, so neither reaches the other kind's note of the same number.
            var isBuildNote = note is Data.Tables.BuildNotes_Extended;
            yield return new StyledTableRow(
                new StyledTableCell(
                    new ModalHyperLink { InnerText = "#" + note.Sequence.ToString(), Href = EditReleaseNotePage.BuildUrl(isBuildNote ? null : this.releaseModel?.ReleaseId, this.buildModel?.Build.Build_Id, note.Sequence), Visible = this.canManage, UpdateOnClose = new PartialRenderDirective(this.tblReleaseNotes) }
                ) { Width = 35 },
                new StyledTableCell(
                   new Div(
                       new B($"{note.CreatedBy_User_Name}{(note.Build_Number == null ? "" : " (Build " + note.Build_Number + ")")}"),
                       ": ",
                       new Div(note.Notes_Text ?? "") { Class = "note-text" }
                   ),
                   new Div($"Added {WUtil.FormatFriendlyUserActionTime(note.CreatedBy_User_Name, note.CreatedOn_Date)}{(note.ModifiedOn_Date != note.CreatedOn_Date ? $" (edited {WUtil.FormatFriendlyUserActionTime(note.ModifiedBy_User_Name, note.ModifiedOn_Date)})" : "")}") { Class = "modified-by" }
                ),
                new StyledTableCell(
                    new ActionButtonContainer(
                        new SmallDeleteButton { Visible = this.canManage, UpdateOnClose = new PartialRenderDirective(this.tblReleaseNotes), Href = DeleteReleaseNotePage.BuildUrl(note.Sequence, isBuildNote ? null : this.releaseModel?.ReleaseId, isBuildNote ? this.buildModel?.Build.Build_Id : null), ModalWidth = 500, ModalHeight = 200 }
                    )
                ) { Width = 60 }
            );
        }

        // The placeholder is based on the filtered list. Its column span of 3 matches the edit,
        // text and delete cells of a note row.
        if (notes.Count == 0)
        {
            yield return new StyledTableRow(
                new StyledTableCell("No notes have been added.") { ColumnSpan = 3 }
            );
        }
    }
}
