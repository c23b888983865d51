/*
 * Shows a modal asking the user to confirm deleting one calendar, chosen by the CalendarId
 * query-string value, and deletes it on post-back. The calendar is loaded and checked for
 * existence and manage rights before any controls are built.
 */
using System;
using Privobex.BuildMaster.Calendars;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Calendars;

[ModalPage, PageTitle("Delete Calendar"), CanonicalUrl("/calendars/delete")]
internal sealed class DeleteCalendarPage : BuildMasterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Produces the URL that ManageCalendarsPage puts behind each row's delete button.
    /// </summary>
    public static string BuildUrl(int id) => HttpArgumentProvider.BuildUrl<DeleteCalendarPage>(Arg("CalendarId", id));

    [QueryStringArgument]
    public int CalendarId { get; set; }

    protected override void CreateChildControls()
    {
        var calendar = Calendar.Create(this.CalendarId);
        if (calendar == null)
            throw new Privobex.Web.HttpException(404, "Calendar not found.");

        if (!calendar.IsManangeableByUser(Privobex.Security.UserContext.Current))
            throw new Privobex.Web.HttpException(403, "You are not permitted to manage this calendar.");

        // The delete runs only inside the post-back handler, so opening the page deletes nothing.
        // After the delete, the modal window closes.
        var confirmButton = new PostBackButtonLink("Delete Calendar", () =>
        {
            Privobex.BuildMaster.Data.DB.Calendars_DeleteCalendar(this.CalendarId);
            base.CloseModalWindow();
        })
        {
            Class = "button solid red"
        };


        // For a non-Core type the warning adds a sentence naming the lowercased type. For example,
        // Shared gives "Deleting this shared calendar will remove...".
        this.MainContent.Add(
            InfoBox.Warning(new P("Are you sure you want to delete the ", new B(calendar.Data.Calendar_Name), " calendar? ",
            (calendar.Type != CalendarType.Core) ? "Deleting this " + calendar.Type.ToString().ToLower() + " calendar will remove the ability for other users to view it. " : "",
            "This cannot be undone.")),
            new ActionButtonContainer(confirmButton, new CloseModalButtonLink())
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
