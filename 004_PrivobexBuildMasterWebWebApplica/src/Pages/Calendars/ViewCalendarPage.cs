/*
 * Shows one calendar month for one of the calendars the current user can see, with year and month
 * pickers and tabs for switching calendars. The calendar, year and month come from optional
 * query-string arguments, and the current month is used when year or month is missing. A filter
 * ties the two pickers to the month view. When the user sees no calendars, an info box explains
 * calendars instead.
 */
using System;
using System.Globalization;
using System.Linq;
using Privobex.BuildMaster.Calendars;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Calendars;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Calendars;

/// <summary>
/// Manages calendars.
/// </summary>
[PageTitle("Manage Calendars")]
[CanonicalUrl("/calendars")]
internal sealed class ViewCalendarPage : BuildMasterSimplePage, IPrivilegesValidator
{
    public static string BuildUrl(int? id = null, int? year = null, int? month = null) => HttpArgumentProvider.BuildUrl<ViewCalendarPage>(Arg("CalendarId", id), Arg("Year", year), Arg("Month", month));

    [QueryStringArgument(IsOptional = true)]
    public int? CalendarId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? Year { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? Month { get; set; }

    protected override void CreateChildControls()
    {
        var calendars = Privobex.BuildMaster.Calendars.Calendar.EnumerateUserCalendars(UserContext.Current).ToList();
        // With no CalendarId the predicate matches every calendar, so the first one is chosen; an
        // unknown id or an empty list leaves the selection null.
        var selectedCalendar = calendars.FirstOrDefault(c => this.CalendarId == null || this.CalendarId == c.Data.Calendar_Id);
        // Each missing part falls back on its own, so Year=2015 without Month shows the current
        // month of that year.
        var month = new MonthInfo(this.Year ?? MonthInfo.Current.Year, this.Month ?? MonthInfo.Current.Month);

        var monthView = new CalendarMonthView(selectedCalendar, month, UserContext.Current);

        // Month names come from the current culture, while option values stay the numbers 1 to 12.
        var ddlMonth = new Select(from i in Enumerable.Range(1, 12) select new Option(CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(i), i.ToString(), i == month.Month));
        // The picker offers the years from 2010 to the later of the current and the shown year, so
        // an earlier year has no selected option.
        var ddlYear = new Select(from i in Enumerable.Range(2010, Math.Max(MonthInfo.Current.Year, month.Year) - 2010 + 1) select new Option(i.ToString(), i.ToString(), i == month.Year));

        // The filter keys match the Year and Month query-string argument names.
        var filter = new SimpleFilter(monthView)
        {
            { "Year", ddlYear },
            { "Month", ddlMonth }
        };

        this.HeadContent.Add(filter);
        // The info box shows only when the list is empty, and its create button is hidden from
        // anonymous users.
        this.MainContent.Add(
            new Banner(
                "Calendars",
                new BannerSection("Year:", ddlYear),
                new BannerSection("Month:", ddlMonth)
            ),
            new ContentContainer(
                new InfoBox([
                    new P("There are no calendars visible to your account. ", "Calendars are used to visualize release dates, past deployments, and other events that have occurred within BuildMaster."),
                    new ActionButtonContainer(new OpenModalButtonLink(EditCalendarPage.BuildUrl(), "Create Calendar")) { Visible = !WebUserContext.IsAnonymous }
                ])
                { Visible = calendars.Count == 0 },
                new UserCalendarTabs(calendars, selectedCalendar),
                monthView
            )
        );

    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    /// <summary>
    /// The page stylesheet loads first, and the dark-mode sheet is added after it only when dark
    /// mode is on.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        base.IncludeClientResource(new StylesheetResource("/pages/calendars/viewcalendarpage.cs.css"));
        if (IsDarkModeEnabled)
        {
            base.IncludeClientResource(new StylesheetResource("/pages/calendars/viewcalendarpage.cs.darkmode.css"));
        }
    }
}
