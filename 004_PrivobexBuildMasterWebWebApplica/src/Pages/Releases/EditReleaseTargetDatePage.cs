/*
 * Shows a modal form that creates a new target date for a release or edits an existing one,
 * depending on whether the optional query-string id matches one of that release's target dates.
 * The fields are prefilled from the matching target. The save button validates the page, then
 * writes the name, start and end dates through a single create-or-update call before closing the
 * modal.
 */
using Privobex.BuildMaster.Data;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Linq;
namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases;

[ModalPage]
[Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Releases_ManageRelease)]
[CanonicalUrl("/releases/edit-target-date")]
internal sealed class EditReleaseTargetDatePage : ReleasePage
{
  [QueryStringArgument(IsOptional = true)]
  public int? ReleaseTargetDateId { get; set; }

  /// <summary>
  /// Leaving the target date id null builds a URL that opens the form in create mode.
  /// </summary>
  public static string BuildUrl(int releaseId, int? releaseTargetDateId = null)
  {
    return HttpArgumentProvider.BuildUrl<EditReleaseTargetDatePage>(
      SimplePageBase.Arg("ReleaseId", (object) releaseId),
      SimplePageBase.Arg("ReleaseTargetDateId", (object) releaseTargetDateId)
    );
  }

  protected override void CreateChildControls()
  {
    // A missing release stops the page with a 404 before any controls are built.
    var release = this.ReleaseModel.Release ?? throw new HttpException(404, "Release not found.");
    // A null ReleaseTargetDateId never equals an int id, so FirstOrDefault yields null and the
    // page acts as a create form; an id that does not belong to this release behaves the same way.
    var target = DB.Releases_GetReleaseTargetDates(release.Release_Id)
      .FirstOrDefault(t => t.ReleaseTargetDate_Id == this.ReleaseTargetDateId);

    this.Title = (target == null ? "Create" : "Edit") + " Release Target Date";

    var txtName = new AhTextInput()
    {
      Required = true,
      MaxLength = 50,
      Value = target?.Target_Name
    };

    var txtStart = new AhDateInput()
    {
      Required = true,
      Value = target == null ? null : DateOnly.FromDateTime(target.Start_Date),
    };
    // The end field starts empty when end equals start, so the placeholder shows; with no target,
    // both sides are null and compare equal, so target! is never reached.
    var txtEnd = new AhDateInput()
    {
      Placeholder = "Same as start date",
      Value = target?.Start_Date == target?.End_Date ? null : DateOnly.FromDateTime(target!.End_Date.Date)
    };

    var btnSave = new PostBackButtonLink()
    {
      InnerText = "Save Target Date",
      Click = () =>
      {
        // When validation fails, nothing is saved and the modal stays open.
        if (!this.IsValid)
          return;

        DB.Releases_CreateOrUpdateReleaseTargetDate(
          Release_Id: release.Release_Id,
          Target_Name: txtName.Value,
          Start_Date: txtStart.Value?.ToDateTime(TimeOnly.MinValue),
          End_Date: (txtEnd.Value is { } end && !(end < txtStart.Value) ? txtEnd.Value : txtStart.Value)?.ToDateTime(TimeOnly.MinValue),
          ReleaseTargetDate_Id: target?.ReleaseTargetDate_Id
        );

        this.CloseModalWindow(true);
      }
    };

    this.MainContent.Add(
      new SlimFormField("Target name:", txtName),
      new SlimFormField("Start date:", txtStart),
      new SlimFormField("End date:", txtEnd),
      new ActionButtonContainer(
        btnSave,
        new CloseModalButtonLink()
      )
    );
  }
}
