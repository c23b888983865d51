/*
 * Shows a modal that asks to confirm deleting one calendar view. The view is addressed by the
 * calendar id and its index in calendar.Views. The same 404/403 checks as the list page run first,
 * then the index is checked against the view count. The Delete button's postback removes the view
 * by its stored Id and closes the modal.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Documentation;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Calendars;

[PageTitle("Delete Calendar View")]
[ModalPage]
[CanonicalUrl("/calendars/views/delete")]
internal sealed class DeleteCalendarViewPage : BuildMasterSimplePage, IPrivilegesValidator
{
    public static string BuildUrl(int id, int viewIndex) => HttpArgumentProvider.BuildUrl<DeleteCalendarViewPage>(Arg("CalendarId", id), Arg("ViewIndex", viewIndex));

    [QueryStringArgument]
    public int CalendarId { get; set; }
    [QueryStringArgument]
    public int ViewIndex { get; set; }

    protected override void CreateChildControls()
    {
        var calendar = Privobex.BuildMaster.Calendars.Calendar.Create(this.CalendarId) ?? throw new HttpException(404, "Calendar not found.");
        if (!calendar.IsManangeableByUser(UserContext.Current))
            throw new HttpException(403, "You are not permitted to manage this calendar.");
        // An index equal to or above the count is treated as a missing view. For example, with 3
        // views, ViewIndex 3 gives 404.
        if (this.ViewIndex >= calendar.Views.Count)
            throw new HttpException(404, "View not found.");

        // The view is captured here, so the postback deletes by its Id rather than by index.
        var v = calendar.Views[this.ViewIndex];

        var deleteButton = new PostBackButtonLink("Delete View", postback: () => {
            DB.Calendars_DeleteCalendarView(v.Id);
            // The modal is closed with true after the delete call.
            this.CloseModalWindow(true);
        })
        { Class = "button solid red" };

        this.MainContent.Add(
            InfoBox.Warning(
                new P(["Are you sure you want to delete the ", new B(v.Name), " view? This cannot be undone."])
            ),
            new ActionButtonContainer(deleteButton, new CloseModalButtonLink())
        );
    }

    /// <summary>
    /// No check is done here; access is enforced in CreateChildControls.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() { }
}
