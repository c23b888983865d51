/*
 * Renders one month of a calendar as an HTML grid of week rows, with the entries from every view
 * of the calendar placed on each day they cover. CalendarMonthView builds the grid cells in
 * GetDateInfo, groups them into rows by week, fills each cell's Entries by testing every entry's
 * date range, and wraps each cell in a CalendarViewDate, which draws the entries as coloured
 * CalendarViewDateEntry blocks. MonthInfo holds the shown year and month and yields the
 * neighbouring months for the navigation links. CalendarViewLegend lists the views, and
 * UserCalendarTabs lets the user switch between calendars. The constructor only stores its inputs;
 * all rendering happens in InitializeAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Calendars;
using Privobex.Diagnostics;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Calendars;
using Privobex.BuildMaster.Web.WebApplication.Pages.Calendars;
using Microsoft.AspNetCore.Http;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Calendars
{
    internal sealed class CalendarMonthView : Div
    {
        /// <summary>
        /// Row width of the grid: it caps the header cells and drives the week arithmetic in
        /// GetDateInfo.
        /// </summary>
        private const int DaysInWeek = 7;

        public CalendarMonthView(BuildMaster.Calendars.Calendar c, MonthInfo month, UserContext userContext)
        {
            this.Classes.Add("calendar-month-view");

            this.Calendar = c;
            this.Month = month;
            this.UserContext = userContext;
        }

        public MonthInfo Month { get; }
        public Calendar Calendar { get; }
        public UserContext UserContext { get; }
        /// <summary>
        /// Recomputed from Month on each access; its Start is treated as the first day of the month
        /// when the grid is laid out.
        /// </summary>
        public DateRange Range => DateRange.FromMonth(this.Month.Year, this.Month.Month);
        /// <summary>
        /// Taken from the current culture, so the column order can differ from one request culture
        /// to another.
        /// </summary>
        public DayOfWeek FirstDayOfWeek => System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;

        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();

            // With no calendar, only what the base initialization added is shown.
            if (this.Calendar == null)
                return;

            bool canManage = this.Calendar.IsManangeableByUser(this.UserContext);

            // A calendar without views gets a warning instead of a grid, and the link to manage
            // views is visible only to users who can manage it.
            if (this.Calendar.Views.Count == 0)
            {
                Controls.Add(
                    InfoBox.Warning(
                        new P("The " + Calendar.Data.Calendar_Name + " calendar has no associated views."),
                        new ActionButtonContainer(new ButtonLink(CalendarViewsPage.BuildUrl(Calendar.Data.Calendar_Id), "Manage Views") { Visible = canManage })
                    )
                );

                return;
            }

            var dates = this.GetDateInfo();
            // Flattens every item of every view into entries within the month range; the view is
            // carried along because GetEntries needs the view that owns the item.
            var viewItems = this.Calendar.Views.SelectMany(v => v.GetViewItems(), (v, vi) => new { v, vi }).SelectMany(a => a.vi.GetEntries(a.v, this.Range), (a, e) => e).ToList();
            // The header uses the first seven cells' day names; since the grid starts on
            // FirstDayOfWeek, the headings follow the culture's weekday order.
            var table = new Table(
                new Tr(
                    dates.Take(DaysInWeek).Select(d => new Th(d.DayName))
                )
            )
            { Class = "calendar" };

            // Cells are generated row by row, so the groups come out in week order.
            var weeks =
                from d in dates
                group d by d.Week into w
                select w;

            foreach (var w in weeks)
            {
                var tr = new Tr();
                foreach (var d in w)
                {
                    // Every entry is tested against every day, so an entry spanning several days
                    // is added to each of them.
                    foreach (var e in viewItems)
                    {
                        if (e.DateRange.OccursOnDate(d.Date))
                            d.Entries.Add(e);
                    }

                    // The shown month number lets the cell mark days that spill over from the
                    // adjacent months.
                    tr.Controls.Add(new Td(new CalendarViewDate(d, this.Month.Month)));
                }

                table.Controls.Add(tr);
            }

            // The "today" link carries no year or month, while the previous and next links add the
            // #month-heading anchor so the page lands on the navigation row.
            this.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading(
                        this.Calendar.Data.Calendar_Name + " Calendar",
                        new ActionButtonContainer(
                            new A(ViewCalendarPage.BuildUrl(Calendar.Data.Calendar_Id), "today"),
                            new Span(" | ") { Visible = canManage },
                            new ModalHyperLink(EditCalendarPage.BuildUrl(Calendar.Data.Calendar_Id), "edit details") { Visible = canManage }
                        )
                    ),
                    new Table(
                        new Tr(
                            new Td(new A(ViewCalendarPage.BuildUrl(Calendar.Data.Calendar_Id, this.Month.Previous.Year, this.Month.Previous.Month) + "#month-heading", "<")) { Class = "previous-month" },
                            new Td(this.Month) { Class = "month-name" },
                            new Td(new A(ViewCalendarPage.BuildUrl(Calendar.Data.Calendar_Id, this.Month.Next.Year, this.Month.Next.Month) + "#month-heading", ">")) { Class = "next-month" }
                        )
                    ) { ID = "month-heading" },
                    table,
                    new TwoColumnContainer(
                        new CalendarViewLegend(this.Calendar, canManage),
                        new Div(
                            new ActionButtonContainer(
                                new ButtonLink(ManageCalendarsPage.BuildUrl(), "Manage Calendars")
                            )
                        )
                        { Class = "manage-calendars-container"}
                    )
                )
            );
        }

        private List<DateEntryInfo> GetDateInfo()
        {
            var dateRange = this.Range;
            // Number of leading cells from the previous month, e.g. a month starting on Wednesday
            // (3) with Sunday (0) as the first weekday gives (3 - 0 + 7) % 7 = 3; with Monday (1)
            // first and a Sunday start it gives (0 - 1 + 7) % 7 = 6.
            int firstWeekOffset = (((int)this.Range.Start.DayOfWeek - (int)this.FirstDayOfWeek) + DaysInWeek) % DaysInWeek;
            // Rounds (offset + days) up to whole weeks, with at least five rows: a 28-day month at
            // offset 0 gives (0 + 28 + 6) / 7 = 4, raised to 5; a 31-day month at offset 6 gives
            // 43 / 7 = 6.
            int weekCount = Math.Max(5, (firstWeekOffset + DateTime.DaysInMonth(this.Month.Year, this.Month.Month) + DaysInWeek - 1) / DaysInWeek);

            // Cell index is week * 7 + day, and its date is Start minus the offset plus the index,
            // so index 0 is the first weekday on or before the first of the month.
            var items =
                from a in
                    from week in Enumerable.Range(0, weekCount)
                    from day in Enumerable.Range(0, 7)
                    select new { week, day }
                let i = new { a, index = (a.week * 7) + a.day }
                select new
                {
                    i,
                    date = dateRange.Start.Date.AddDays((-1 * firstWeekOffset) + i.index)
                } into div
                select new DateEntryInfo(div.i.a.week, div.i.a.day, div.date);

            return items.ToList();
        }
    }

    /// <summary>
    /// One grid cell: the day number plus the entries already collected into the given
    /// DateEntryInfo.
    /// </summary>
    internal sealed class CalendarViewDate : Div
    {
        public CalendarViewDate(DateEntryInfo info, int month)
        {
            this.Classes.Add("calendar-date");

            if (info.Date.Month != month)
                this.Classes.Add("different-month");

            // Today is taken from the UTC clock, not from the user's local time.
            if (info.Date == DateTimeOffset.UtcNow.Date)
                this.Classes.Add("today");

            this.Controls.Add(
                new Div(info.Date.Day) { Class = "day-number" },
                new Div(
                    from e in info.Entries
                    select new CalendarViewDateEntry(e)
                ){ Class = "entries-container" }
            );
        }
    }

    internal sealed class CalendarViewDateEntry : Div
    {
        public CalendarViewDateEntry(Entry e)
        {
            this.Classes.Add("entry");
            // Views without a background colour get white; the text uses the view's foreground
            // colour if it has one, otherwise a colour contrasting with that (possibly defaulted)
            // background.
            this.Style = $"background-color: {e.View.BackgroundColor ?? "#ffffff"}; color: {e.View.ForegroundColor ?? WUtil.GetContrastingTextColor(e.View.BackgroundColor ?? "#ffffff")};";
            this.InnerText = e.Summary;
        }
    }

    internal sealed class CalendarViewLegend : Div
    {
        public CalendarViewLegend(Calendar c, bool canManage)
        {
            this.Classes.Add("calendar-view-legend");

            // Hidden entirely when the calendar has no views.
            if (c.Views.Count == 0)
            {
                this.Visible = false;
                return;
            }

            this.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading("View Legend", new ActionButtonContainer(new A(CalendarViewsPage.BuildUrl(c.Data.Calendar_Id), "manage views")) { Visible = canManage }),
                    new Ul(
                        from v in c.Views.Select((v, i) => new { v, i })
                        select new Li(new CalendarViewBlock(v.v))
                    )
                )
            );
        }
    }

    /// <summary>
    /// Week and Day are the row and column in the grid, not calendar week numbers; Entries starts
    /// empty and is filled by CalendarMonthView.
    /// </summary>
    internal sealed class DateEntryInfo
    {
        public DateEntryInfo(int week, int day, DateTimeOffset date)
        {
            this.Week = week;
            this.Day = day;
            this.Date = date;
        }

        public int Week { get; }
        public int Day { get; }
        public DateTimeOffset Date { get; }
        public IList<Entry> Entries { get; } = [];
        /// <summary>
        /// Uses the date's actual weekday, named in the current culture.
        /// </summary>
        public string DayName => System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(this.Date.DayOfWeek);
    }

    internal readonly struct MonthInfo
    {
        /// <summary>
        /// Read from the clock on each access, so it moves on to a new month while the process
        /// keeps running.
        /// </summary>
        public static MonthInfo Current
        {
            get
            {
                var now = DateTime.UtcNow;
                return new MonthInfo(now.Year, now.Month);
            }
        }

        public MonthInfo(int year, int month)
        {
            this.Year = year;
            this.Month = month;
        }

        public int Year { get; }
        public int Month { get; }
        /// <summary>
        /// December rolls over to January of the next year, e.g. year Y month 12 gives year Y+1
        /// month 1; Previous mirrors this for January.
        /// </summary>
        public MonthInfo Next => new MonthInfo(this.Month == 12 ? this.Year + 1 : this.Year, this.Month == 12 ? 1 : this.Month + 1);
        public MonthInfo Previous => new MonthInfo(this.Month == 1 ? this.Year - 1 : this.Year, this.Month == 1 ? 12 : this.Month - 1);
        public string Name => System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(this.Month);

        /// <summary>
        /// Gives the month name followed by the year, such as the month-name cell shows.
        /// </summary>
        public override string ToString()
        {
            return this.Name + " " + this.Year.ToString();
        }
    }

    internal sealed class UserCalendarTabs : Div
    {
        /// <summary>
        /// Tabs appear only when there are two or more calendars; the selected tab is found by
        /// comparing each calendar with selected using ==.
        /// </summary>
        public UserCalendarTabs(IList<BuildMaster.Calendars.Calendar> calendars, BuildMaster.Calendars.Calendar selected)
        {
            if (calendars.Count <= 1)
                return;

            this.Controls.Add(
                new UnderlinedTabs(
                    from c in calendars
                    select new Tab(
                        c.Data.Calendar_Name,
                        ViewCalendarPage.BuildUrl(c.Data.Calendar_Id),
                        selected == c
                    )
                )
            );
        }
    }
}
