/*
 * Renders one configured calendar and serves its contents through an AJAX method.
 * CreateChildControls works out which calendar to show and fills in the default range. It then
 * builds the banner, the selector and a Knockout container, whose client script receives the
 * calendar id, the range and the URL of GetCalendarData. GetCalendarData builds a grid of
 * Sunday-to-Saturday weeks covering the range. It collects entries from up to four sources, chosen
 * by the calendar's configuration flags, through local iterator functions that share the computed
 * range and the loaded calendar. When weekends are hidden, entries falling on Saturday or Sunday
 * are moved to the nearest weekday.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Calendars26.Admin;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Calendars26;

[CanonicalUrl("/calendar26")]
[PageTitle("Calendar")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class CalendarOverview26Page : BuildMasterSimplePage
{
    /// <summary>
    /// All three query-string values are optional. CreateChildControls fills in CalendarId,
    /// StartDate and Months when they are absent, so later code can read them as set.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? CalendarId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? StartDate { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? Months { get; set; }

    /// <summary>
    /// Each argument is passed under its property's name so that it binds back to the matching
    /// query-string property when the link is followed.
    /// </summary>
    public static string BuildUrl(int? calendarId = null, string? startDate = null, int? months = null)
    {
        return HttpArgumentProvider.BuildUrl<CalendarOverview26Page>(
            Arg(nameof(CalendarId), calendarId),
            Arg(nameof(StartDate), startDate),
            Arg(nameof(Months), months)
        );
    }

    protected override void CreateChildControls()
    {
        var calendars = DB.Calendars26_GetCalendars();

        // An explicit id that matches no calendar ends the request with a 404. A missing id falls
        // back to the calendar named "Default" in the fetched list.
        var calendar = (CalendarId != null) ?
            DB.Calendars26_GetCalendar(CalendarId) ?? throw new HttpException(404, $"Calendar (ID={CalendarId}) does not exist")
            : calendars.FirstOrDefault(c => c.Calendar_Name == "Default");
        // This is reached only when no id was given and no Default calendar exists, so the visitor
        // is sent to the calendar list instead.
        if (calendar == null)
        {
            this.Context.Response.Redirect(ListCalendarsPage.BuildUrl());
            return;
        }
        // Writing the resolved id back makes the client arguments and the selector below refer to
        // the calendar actually shown, even when it came from the Default fallback.
        CalendarId = calendar.Calendar_Id;

        this.Title = calendar.Calendar_Name + " Calendar";

        // StartDate stays a yyyy-MM-dd string because GetCalendarData parses it with exactly that
        // format. It defaults to the first day of the current month, and Months defaults to a
        // three-month span.
        if (this.StartDate == null)
            this.StartDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).ToString("yyyy-MM-dd");
        if (this.Months == null)
            this.Months = 3;

        // The client entry point receives these values as its arguments. ApiUrl targets
        // GetCalendarData, whose (int, string, int) parameters match the Func type used to build
        // the URL.
        var container = new KnockoutContainer(this)
        {
            EntryPoint = "CalendarOverview2Page.Init",
            GetInputArguments = c => new
            {
                c.ID,
                CalendarId,
                StartDate,
                Months,
                ApiUrl = Ajax.GetUrl(new Func<int, string, int, object>(GetCalendarData)),
            }
        };
        var content = new ContentContainer(container);

        var calendarSelect = new Select(calendars.Select(c => new Option(c.Calendar_Name, c.Calendar_Id.ToString())))
        {
            SelectedValue = CalendarId?.ToString(),
            ID = "ddlCalendar",
        };

        // The head filter and the banner's selector section are both shown only when there is more
        // than one calendar to choose from.
        if (calendarSelect.Items.Count > 1)
        {
            this.HeadContent.Add(new SimpleFilter(content)
            {
                { "CalendarId", calendarSelect },
            });
        }

        var banner = new Banner(
            new BannerSection(
                new Breadcrumb()
                {
                    { "Calendars", ListCalendarsPage.BuildUrl() }
                },
                new H1(calendar.Calendar_Name + " Calendar")
            ),
            new BannerSection("Calendar:", calendarSelect)
            {
                Visible = calendarSelect.Items.Count > 1
            }
        );

        // The banner description is a sentence built from the calendar's configuration by
        // GetDescription.
        banner.Controls.Add(
            new Element("description", this.GetDescription(calendar))
            {
                Classes = { "content", "banner-description" }
            }
        );

        this.MainContent.Add(
            banner,
            content
        );
    }

    /// <summary>
    /// This method is static and gets only the client's arguments, so every entry source below
    /// shares the range and the calendar computed here.
    /// </summary>
    [AjaxMethod]
    private static object GetCalendarData(int calendarId, string startDate, int months)
    {
        // Moves back to the Sunday on or before the start, because DayOfWeek counts Sunday as 0. A
        // Wednesday (3) goes back three days, and a Sunday stays put.
        var startSunday = DateTime.ParseExact(startDate, "yyyy-MM-dd", null);
        startSunday = startSunday.AddDays(-(int)startSunday.DayOfWeek);

        // The end is the start plus the requested months, pushed forward to the following Saturday
        // (6). A Thursday (4) gains two days, and a Saturday gains none.
        var endSaturday = DateTime.ParseExact(startDate, "yyyy-MM-dd", null).AddMonths(months);
        endSaturday = endSaturday.AddDays(6 - (int)endSaturday.DayOfWeek);

        var dates = new List<object>();

        // Both ends fall on week boundaries, so each pass adds one full week and the grid always
        // holds whole weeks.
        for (var date = startSunday; date <= endSaturday; date = date.AddDays(7))
        {
            dates.Add(
                new
                {
                    Days = Enumerable.Range(0, 7)
                        .Select(i =>
                        {
                            // ToList below runs this selection immediately. The for-loop variable
                            // date is shared across passes, so a deferred query would read its
                            // final value at serialization.
                            var d = date.AddDays(i);
                            // DayIsInMonth is true for every day, including the padding days
                            // before the start and after the end month.
                            return new
                            {
                                Date = d.ToString("yyyy-MM-dd"),
                                Day = d.Day,
                                DayIsInMonth = true,
                                IsToday = d.Date == DateTime.Today,
                            };
                        })
                        .ToList()
                }
            );
        }

        // The calendar is reloaded from the id the client sent, and an unknown id gives a 404.
        var calendar = DB.Calendars26_GetCalendar(calendarId) ?? throw new HttpException(404, $"Calendar (ID={calendarId}) does not exist");

        // An empty ApplicationIds list means the calendar covers every application known to
        // ApplicationCache.
        var applications = (calendar.Calendar26Configuration.ApplicationIds.Length == 0) ? ApplicationCache.GetApplications(false).Select(a => a.Application_Id) : calendar.Calendar26Configuration.ApplicationIds;

        var calendarDates = new List<Calendar26Date>();

        // Each source runs only when its flag is set. The local functions are lazy iterators,
        // enumerated here by AddRange, and they read startSunday, endSaturday, calendar and
        // calendarId from this method.
        if (calendar.Calendar26Configuration.ShowPastDeployments)
            calendarDates.AddRange(applications.SelectMany(GetPastDeployments));
        if (calendar.Calendar26Configuration.ShowGeneratedDates)
            calendarDates.AddRange(applications.SelectMany(GetGeneratedDates));
        if (calendar.Calendar26Configuration.ShowScheduledDeployments)
            calendarDates.AddRange(GetScheduledPromotions());
        if (calendar.Calendar26Configuration.ShowTargetDates)
            calendarDates.AddRange(GetTargetDates());

        // With HideWeekends, a Saturday start or end moves back one day to Friday, and a Sunday
        // moves forward to Monday. Null dates stay null, and the with expression produces a
        // modified copy of each record.
        return new
        {
            Dates = dates,
            HideWeekends = calendar.Calendar26Configuration.HideWeekends,
            CalendarDates = (calendar.Calendar26Configuration.HideWeekends) ?
                calendarDates.Select(
                    e => e with
                    {
                        StartDate = e.StartDate?.DayOfWeek switch
                        {
                            DayOfWeek.Saturday => e.StartDate.Value.AddDays(-1),
                            DayOfWeek.Sunday => e.StartDate.Value.AddDays(1),
                            _ => e.StartDate
                        },
                        EndDate = e.EndDate?.DayOfWeek switch
                        {
                            DayOfWeek.Saturday => e.EndDate.Value.AddDays(-1),
                            DayOfWeek.Sunday => e.EndDate.Value.AddDays(1),
                            _ => e.EndDate
                        }
                    }
                )
                : calendarDates
        };

        // Projects future target dates for each pipeline that defines ReleaseIterationDays,
        // starting from the latest relevant releases of the application.
        IEnumerable<Calendar26Date> GetGeneratedDates(int applicationId)
        {
            var app = ApplicationCache.GetApplication(applicationId);
            var pipelines = PipelineCache.GetPipelinesAccessibleToApplication(applicationId, false, false).Where(p => p.Pipeline != null).Select(p => p.Pipeline!);

            foreach (var pipeline in pipelines)
            {
                if (pipeline.ReleaseIterationDays == null)
                    continue;

                var releases = DB.Releases_GetReleases(applicationId, null, pipeline.Name, maxCount: 10);
                // A pipeline with no releases is skipped, and the loop moves on to the next
                // pipeline.
                if (releases.Count <= 0)
                    continue;

                // If any release is Active, the first Active release of each major or major.minor
                // group is used, following the order the query returns them. Otherwise only the
                // first release returned is used.
                var latestReleases = (releases.Any(r => r.ReleaseStatus_Name == "Active") ?
                    releases.Where(r => r.ReleaseStatus_Name == "Active").GroupBy(r => GetMajorMinorRelease(r, app), r => r).Select(r => r.First())
                    : [releases.First()]
                ).ToArray();

                foreach (var release in latestReleases)
                {
                    // A release without a target date gives nothing to project from.
                    if (release.Target_Date == null)
                        continue;

                    var releaseNumber = release.Release_Number;
                    // Steps forward from the release's target date by the iteration length until
                    // the range's end Saturday is passed.
                    for (
                        var targetDate = release.Target_Date.Value.AddDays(pipeline.ReleaseIterationDays.Value);
                        targetDate <= endSaturday;
                        targetDate = targetDate.AddDays(pipeline.ReleaseIterationDays.Value)
                    )
                    {
                        // Past steps are skipped before the number advances. For example, a target
                        // ten days ago with 14-day iterations yields a first step four days from
                        // now, labelled with the next release number.
                        if (targetDate < DateTime.Now)
                            continue;

                        // The number advances for every future step, including steps before
                        // startSunday that are not shown. A given step therefore keeps the same
                        // number whichever range is viewed.
                        releaseNumber = Privobex.BuildMaster.API.Releases.GetNextReleaseNumber(releaseNumber, app.ReleaseNumber_Scheme_Name);
                        if (!(startSunday <= targetDate && targetDate <= endSaturday))
                            continue;

                        // The link opens a framed dialog for creating a release with the projected
                        // number, since no release exists yet for a generated date.
                        yield return new Calendar26Date
                        {
                            ApplicationId = applicationId,
                            ApplicationName = release.Application_Name,
                            ReleaseNumber = releaseNumber,

                            DateName = "Target",
                            StartDate = targetDate,
                            EndDate = targetDate,
                            Color = pipeline.Color ?? "#059669",
                            IsGenerated = true,
                            Url = $"javascript: (function(){{ $.inedojq_frameddialog('{CreateReleasePage.BuildUrl(applicationId, null, pipeline.Name, releaseNumber)}', {{ resizable: true, refreshOnClose: true, height: 350, width: 645 }}); return false; }})();",
                            ApplicationIcon = new ApplicationIcon(applicationId, ApplicationIconSize.Icon16).ToString(),
                            IsModal = false
                        };
                    }
                }
            }
        }

        // Lists one application's deployments in the range, each linked to its release overview
        // when the row carries a release id.
        IEnumerable<Calendar26Date> GetPastDeployments(int applicationId)
        {
            var results = DB.Calendars_GetDeployments("C", startSunday, endSaturday, applicationId);
            foreach (var result in results)
            {
                // The pipeline is looked up only when the row names one. It supplies the colour
                // and, for ShowOnlyLastStage, the list of stages.
                var pipeline = (result.Pipeline_Name != null)
                    ? PipelineCache.GetPipeline(BuildMaster.Rafts.RaftItemId.Parse(Privobex.Extensibility.RaftRepositories.RaftItemType.Pipeline, result.Application_Id, result.Pipeline_Name))
                    : default;

                // A row is dropped when its stage differs, ignoring case, from the pipeline's last
                // stage. Rows whose pipeline or last stage cannot be found are kept.
                if (calendar.Calendar26Configuration.ShowOnlyLastStage
                    && pipeline.Pipeline?.Stages.LastOrDefault() is PipelineStage lastStage
                    && !string.Equals(lastStage.Name, result.PipelineStage_Name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A deployment without an end date shows as a single day at its start. The stage
                // is appended in parentheses only when it is not blank.
                yield return new Calendar26Date
                {
                    ApplicationId = result.Application_Id,
                    ApplicationName = result.Application_Name,
                    ReleaseNumber = result.Release_Name,

                    DateName = "Deploy" + (string.IsNullOrWhiteSpace(result.PipelineStage_Name) ? null : $" ({result.PipelineStage_Name})"),
                    StartDate = result.Start_Date,
                    EndDate = result.End_Date ?? result.Start_Date,
                    Color = pipeline.Pipeline?.Color ?? "#059669",
                    IsGenerated = false,
                    Url = result.Release_Id is int releaseId ? ReleaseOverviewPage.BuildUrl(result.Application_Id, releaseId) : null,
                    ApplicationIcon = new ApplicationIcon(applicationId, ApplicationIconSize.Icon16).ToString(),
                    IsModal = false
                };
            }
        }

        // Scheduled promotions are fetched per calendar rather than per application. Each becomes
        // a one-day entry at its promotion date, and only these entries are marked IsModal.
        IEnumerable<Calendar26Date> GetScheduledPromotions()
        {
            var results = DB.Calendars26_GetScheduledPromotions(calendarId, startSunday, endSaturday);
            foreach (var result in results)
            {
                var pipeline = (result.Pipeline_Name != null)
                    ? PipelineCache.GetPipeline(BuildMaster.Rafts.RaftItemId.Parse(Privobex.Extensibility.RaftRepositories.RaftItemType.Pipeline, result.Application_Id, result.Pipeline_Name))
                    : default;

                yield return new Calendar26Date
                {
                    ApplicationId = result.Application_Id,
                    ApplicationName = result.Application_Name,
                    ReleaseNumber = result.Release_Name,

                    DateName = "Scheduled Deploy" + (string.IsNullOrWhiteSpace(result.PipelineStage_Name) ? null : $" ({result.PipelineStage_Name})"),
                    StartDate = result.PromoteOn_Date,
                    EndDate = result.PromoteOn_Date,
                    Color = pipeline.Pipeline?.Color ?? "#059669",
                    IsGenerated = false,
                    Url = result.Release_Id is int releaseId ? ReleaseOverviewPage.BuildUrl(result.Application_Id, releaseId) : null,
                    ApplicationIcon = new ApplicationIcon(result.Application_Id, ApplicationIconSize.Icon16).ToString(),
                    IsModal = true
                };
            }
        }

        // Release target dates are also fetched per calendar, keeping each target's stored name,
        // start and end.
        IEnumerable<Calendar26Date> GetTargetDates()
        {
            var results = DB.Calendars26_GetReleaseTargetDates(calendarId, startSunday, endSaturday);
            foreach (var result in results)
            {
                var pipeline = (result.Pipeline_Name != null)
                    ? PipelineCache.GetPipeline(BuildMaster.Rafts.RaftItemId.Parse(Privobex.Extensibility.RaftRepositories.RaftItemType.Pipeline, result.Application_Id, result.Pipeline_Name))
                    : default;

                yield return new Calendar26Date
                {
                    ApplicationId = result.Application_Id,
                    ApplicationName = result.Application_Name,
                    ReleaseNumber = result.Release_Name,

                    DateName = result.Target_Name,
                    StartDate = result.Start_Date,
                    EndDate = result.End_Date,
                    Color = pipeline.Pipeline?.Color ?? "#059669",
                    IsGenerated = false,
                    Url = result.Release_Id is int releaseId ? ReleaseOverviewPage.BuildUrl(result.Application_Id, releaseId) : null,
                    ApplicationIcon = new ApplicationIcon(result.Application_Id, ApplicationIconSize.Icon16).ToString(),
                    IsModal = false
                };
            }
        }
    }

    /// <summary>
    /// The dark-mode stylesheet is added on top of the base stylesheet and script, and only when
    /// dark mode is enabled.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/calendars26/calendaroverview26page.cs.css"));
        this.IncludeClientResource(new JavascriptResource("/pages/calendars26/calendaroverview26page.cs.js"));
        if (this.IsDarkModeEnabled)
        {
            this.IncludeClientResource(new StylesheetResource("/pages/calendars26/calendaroverview26page.cs.darkmode.css"));
        }
    }

    /// <summary>
    /// Returns the version number cut down to its major component when the scheme is "MajorMinor",
    /// and to major.minor otherwise. For example, 2.3.1 becomes "2" or "2.3". A number that cannot be
    /// parsed as a version is returned unchanged, so it forms a group of its own.
    /// </summary>
    private static string GetMajorMinorRelease(Data.Tables.Releases_Extended release, Data.Tables.Applications_Extended application)
    {
        if (!Version.TryParse(release.Release_Number, out var release_number))
            return release.Release_Number;

        return release_number.ToString(application.ReleaseNumber_Scheme_Name == "MajorMinor" ? 1 : 2);
    }

    /// <summary>
    /// Builds the banner sentence by listing the enabled sources, then the application names, using
    /// the same joining rule for both.
    /// </summary>
    private string GetDescription(Data.Tables.Calendars26 calendar)
    {
        var description = "Viewing ";

        var parts = new List<string>();
        if (calendar.Calendar26Configuration.ShowPastDeployments)
            parts.Add("past deployments");
        if (calendar.Calendar26Configuration.ShowScheduledDeployments)
            parts.Add("scheduled deployments");
        if (calendar.Calendar26Configuration.ShowGeneratedDates)
            parts.Add("generated dates");
        if (calendar.Calendar26Configuration.ShowTargetDates)
            parts.Add("target dates");

        // With three items the result is "a, b, and c", with two it is "a, and b", and with one it
        // is just the item.
        for (var i = 0; i < parts.Count; i++)
        {
            if (i == 0)
                description += parts[i];
            else if (i + 1 == parts.Count)
                description += ", and " + parts[i];
            else
                description += ", " + parts[i];
        }

        description += " from ";

        // No application ids reads as "all applications", which matches the fallback in
        // GetCalendarData.
        if (calendar.Calendar26Configuration.ApplicationIds.Length == 0)
            description += "all applications";
        else
        {
            for (var i = 0; i < calendar.Calendar26Configuration.ApplicationIds.Length; i++)
            {
                // Each configured id is turned into a display name through ApplicationId.
                var app = new ApplicationId(calendar.Calendar26Configuration.ApplicationIds[i]);
                if (i == 0)
                    description += app.Name;
                else if (i + 1 == calendar.Calendar26Configuration.ApplicationIds.Length)
                    description += ", and " + app.Name;
                else
                    description += ", " + app.Name;
            }
        }

        description += ".";

        return description;
    }
}
