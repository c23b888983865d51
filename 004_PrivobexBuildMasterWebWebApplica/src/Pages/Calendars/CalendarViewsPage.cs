/*
 * Lists a calendar's views in a table and links each one to edit and delete pages by its position
 * in calendar.Views. The calendar is loaded from the CalendarId query argument. The page answers
 * 404 when no calendar is found and 403 when the current user may not manage it.
 * CalendarScopeDescription turns each view's scope into column text, using "all" where a field has
 * no value. CalendarViewBlock draws the view's name as a coloured span, wrapped in a modal edit
 * link when it is given a URL.
 */
using System.Linq;
using Privobex.BuildMaster.Calendars;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Documentation;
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

[PageTitle("Calendar Views")]
[CanonicalUrl("/calendars/views")]
internal sealed class CalendarViewsPage : BuildMasterSimplePage, IPrivilegesValidator
{
    public static string BuildUrl(int calendarId) => HttpArgumentProvider.BuildUrl<CalendarViewsPage>(Arg("CalendarId", calendarId));

    [QueryStringArgument]
    public int CalendarId { get; set; }

    protected override void CreateChildControls()
    {
        // The 404 and 403 checks run before any controls are built, so a failing request renders
        // no table.
        var calendar = Privobex.BuildMaster.Calendars.Calendar.Create(this.CalendarId) ?? throw new HttpException(404, "Calendar not found.");
        if (!calendar.IsManangeableByUser(UserContext.Current))
            throw new HttpException(403, "You are not permitted to manage this calendar.");

        var table = new StyledTable(new StyledTableHeaderRow("Name", "Application", "Pipeline", "Stage", "Environment", ""));

        // i is both the row count and the view index passed to the edit and delete pages, which
        // look the view up again by that position, so the order of calendar.Views must stay the
        // same between pages.
        var i = 0;
        foreach (var obj in calendar.Views)
        {
            var description = new CalendarScopeDescription(obj.Scope);
            table.Rows.Add(new StyledTableRow(
                new CalendarViewBlock(obj, EditCalendarViewPage.BuildUrl(this.CalendarId, i)),
                description.Application,
                description.Pipeline,
                description.Stage,
                description.Environment,
                new ActionButtonContainer(new SmallDeleteButton { Href = DeleteCalendarViewPage.BuildUrl(this.CalendarId, i) })
            ));
            i++;
        }

        // A calendar with no views still gets one row, so the table is never shown with only a
        // header.
        if (i == 0)
        {
            // ColumnSpan 6 matches the six header columns, including the unnamed action column.
            table.Rows.Add(new StyledTableRow(new StyledTableCell("This calendar has no views.") { ColumnSpan = 6 }));
        }

        // The Create View button builds the edit URL without a view index, unlike the per-row
        // links.
        this.MainContent.Add(
            new Banner(
                new BannerSection(
                    new Breadcrumb() {
                        { $"{calendar.Data.Calendar_Name} Calendar", ViewCalendarPage.BuildUrl(calendar.Data.Calendar_Id) },
                        { "Manage Calendars", Administration.Calendars.ManageCalendarsPage.BuildUrl() },
                    },
                    new H1("Calendar Views")
                )
            ),
            new ContentContainer(
                table,
                new ActionButtonContainer(new OpenModalButtonLink(EditCalendarViewPage.BuildUrl(this.CalendarId), "Create View"))
            ));
    }

    /// <summary>
    /// No check is done here; access is enforced in CreateChildControls by the 404/403 checks.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() { }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/calendars/calendarviewspage.cs.css"));
    }
}

internal sealed class CalendarScopeDescription(Scope s)
{
    /// <summary>
    /// When no application is found for the scope's ApplicationId, the column shows "all".
    /// </summary>
    public string Application => ApplicationCache.GetApplication((ApplicationId)s.ApplicationId)?.Application_Name ?? "all";

    public string Pipeline => AH.CoalesceString(s.PipelineName, "all");

    public string Stage => AH.CoalesceString(s.PipelineStageName, "all");

    /// <summary>
    /// The first extended environment row supplies the name; with no rows the column shows "all".
    /// </summary>
    public string Environment => DB.Environments_GetEnvironment(s.EnvironmentId).Environments_Extended.FirstOrDefault()?.Environment_Name ?? "all";
}

internal sealed class CalendarViewBlock : SimplePageControl
{
    public CalendarViewBlock(Privobex.BuildMaster.Calendars.View v, string editUrl = null)
    {
        // A missing background falls back to #ffffff. A missing foreground is computed against
        // that effective background, so a view with neither colour gets white with a contrasting
        // text colour.
        var html = $"background-color: {v.BackgroundColor ?? "#ffffff"}; color: {v.ForegroundColor ?? WUtil.GetContrastingTextColor(v.BackgroundColor ?? "#ffffff")};";
        var span = new Span(v.Name) { Class = "calendar-view-block", Style = html };

        // Without an edit URL the span is added bare and is not clickable.
        if (editUrl != null)
            this.Controls.Add(new ModalHyperLink(span) { Href = editUrl });
        else
            this.Controls.Add(span);
    }
}
