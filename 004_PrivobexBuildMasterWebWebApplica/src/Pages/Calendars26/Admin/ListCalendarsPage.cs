/*
 * Builds the admin page that lists calendars in a table. Each row links to the calendar's
 * overview, an edit modal and an Ajax delete. The create, edit and delete controls are wrapped
 * with ToSecuredLink for the configure-BuildMaster task, and DeleteCalendar checks that privilege
 * again on the server before it deletes. If there are no calendars, one spanning placeholder row
 * is shown instead.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.Web.Controls.AhControls;
using Tables = Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Calendars26.Admin;

[CanonicalUrl("/calendars26/list")]
[PageTitle("Calendars")]
internal sealed class ListCalendarsPage : BuildMasterSimplePage, Privobex.BuildMaster.Web.Security.IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ListCalendarsPage>();

    protected override void CreateChildControls()
    {
        var calendars = DB.Calendars26_GetCalendars();

        var tblCalendars = new AhTable(
            new AhTableHeaderRow("Name", "Applications", "Last Modified", ""),
            Array.Empty<AhTableRow>()
        );

        // Each calendar becomes one row whose four cells match the four header columns. The delete
        // button sets RefreshOnClose, so the list reloads after a deletion.
        tblCalendars.Body.Rows.AddRange(
            from c in calendars
            select new AhTableRow(
                new AhTableCell(new A(CalendarOverview26Page.BuildUrl(c.Calendar_Id), c.Calendar_Name), " ", new SmallEditButton { Href = CreateOrEditCalendarPage.BuildUrl(c.Calendar_Id), Style = "vertical-align: middle" }.ToModalLink(tblCalendars).ToSecuredLink(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)),
                GetApplications(c),
                WUtil.FormatUtcDateTime(c.ModifiedOn_Date),
                new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteCalendar, c.Calendar_Id), "Are you sure you would like to delete this calendar?")
                {
                    RefreshOnClose = true
                }.ToSecuredLink(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)
            )
        );

        // The placeholder spans 4 columns so it covers the whole header width.
        if (tblCalendars.Body.Rows.Count <= 0)
        {
            tblCalendars.AddRow(
                new AhTableCell("No calendars have been created.") { ColumnSpan = 4 }
            );
        }

        Add(
            this.MainContent,
            new Banner("Calendars"),
            new ContentContainer(
                new ActionButtonContainer(
                    new MultiButtonLink([new A(CreateOrEditCalendarPage.BuildUrl(), "Create Calendar").ToModalLink(tblCalendars)])
                        .ToSecuredLink(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)),
                tblCalendars
            )
        );
    }

    [AjaxMethod]
    public static void DeleteCalendar(int calendarId)
    {
        // This Ajax method can be called without the page's secured button, so it checks the
        // privilege itself before touching the database.
        Privobex.BuildMaster.Web.Security.WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Admin_ConfigureBuildMaster);
        DB.Calendars26_DeleteCalendar(calendarId);
    }

    internal static string GetApplications(Tables.Calendars26 c)
    {
        // A null configuration and an empty application list both give "All Applications". For
        // example, applications named A and B give "A, B".
        var applications = c.Calendar26Configuration?.Applications.Select(a => a.Name).ToList();
        return (applications is not null && applications.Count > 0) ? string.Join(", ", applications) : "All Applications";
    }

    /// <summary>
    /// The page-level check does nothing. Access is limited only by the secured links and by the
    /// check in DeleteCalendar.
    /// </summary>
    public void ValidatePrivileges()
    {
    }
}
