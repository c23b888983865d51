/*
 * Turns database rows into calendar entries for one view within a date range. Each item kind
 * queries the rows for the range's days. It keeps the rows the view's scope matches and, where
 * checked, those whose stage deploys to the scope's environment. Each kept row becomes an Entry
 * with a UTC span and a summary. The base class converts the range's half-open end into the
 * inclusive last day that the query routines take, and marks database times as UTC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Pipelines;

namespace Privobex.BuildMaster.Calendars.Filters
{
    /// <summary>One kind of item of a view: reads the entries within a range that the view's scope covers.</summary>
    public abstract class ViewItem
    {
        public abstract IEnumerable<Entry> GetEntries(View view, DateRange range);

        /// <summary>
        /// The start day with its time dropped. A range starting at 15:00 still queries that whole
        /// day.
        /// </summary>
        private protected static DateTime From(DateRange range) => range.Start.UtcDateTime.Date;
        /// <summary>The routines take the last day, included.</summary>
        private protected static DateTime To(DateRange range) => range.End.UtcDateTime.Date.AddDays(-1);
        /// <summary>
        /// The DateTime values are treated as UTC whatever their Kind.
        /// </summary>
        private protected static DateRange Utc(DateTime start, DateTime end) => new(new DateTimeOffset(DateTime.SpecifyKind(start, DateTimeKind.Utc)), new DateTimeOffset(DateTime.SpecifyKind(end, DateTimeKind.Utc)));

        /// <summary>Whether the stage deploys to the scope's environment (any stage when the scope names none).</summary>
        private protected static bool InEnvironment(Scope scope, PipelineStage stage)
        {
            if (scope.EnvironmentId == null)
                return true;
            // The environment is read by id on every call, so each row checked costs a query. It
            // is then matched to stage targets by name, ignoring case.
            var name = DB.Environments_GetEnvironment(scope.EnvironmentId).Environments_Extended.FirstOrDefault()?.Environment_Name;
            // A missing stage or an environment with no name excludes the item.
            return stage != null && name != null && stage.Targets.Any(t => string.Equals(t.EnvironmentName, name, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// This returns before loading any pipeline when the scope names no environment.
        /// </summary>
        private protected static bool InEnvironment(Scope scope, int applicationId, string pipelineName, string stageName)
            => scope.EnvironmentId == null || InEnvironment(scope, PipelineCache.GetPipeline(applicationId, pipelineName)?.Pipeline?.TryGetStage(stageName));
    }

    /// <summary>
    /// Covers completed deployments. One with no end date is shown as an instant at its start.
    /// </summary>
    internal sealed class PastDeploymentsViewItem : ViewItem
    {
        public override IEnumerable<Entry> GetEntries(View view, DateRange range)
            => from d in DB.Calendars_GetDeployments(ExecutionRunState.Completed, From(range), To(range), view.Scope.ApplicationId)
               where view.Scope.Matches(d.Application_Id, d.Pipeline_Name, d.PipelineStage_Name)
                  && InEnvironment(view.Scope, d.Application_Id, d.Pipeline_Name, d.PipelineStage_Name)
               select new Entry(view, Utc(d.Start_Date, d.End_Date ?? d.Start_Date), $"{d.Application_Name} {d.Release_Name} deployed to {d.PipelineStage_Name}");
    }

    /// <summary>
    /// Each scheduled promotion is a zero-length entry at its promote date. When the release has no
    /// name, its number is shown.
    /// </summary>
    internal sealed class ScheduledDeploymentsViewItem : ViewItem
    {
        public override IEnumerable<Entry> GetEntries(View view, DateRange range)
            => from p in DB.Calendars26_GetScheduledPromotions(null, From(range), To(range))
               where view.Scope.Matches(p.Application_Id, p.Pipeline_Name, p.PipelineStage_Name)
                  && InEnvironment(view.Scope, p.Application_Id, p.Pipeline_Name, p.PipelineStage_Name)
               select new Entry(view, Utc(p.PromoteOn_Date, p.PromoteOn_Date), $"{p.Application_Name} {p.Release_Name ?? p.Release_Number} build {p.Build_Number} to {p.PipelineStage_Name}");
    }

    /// <summary>
    /// Target dates are not filtered by environment, and the target's name is passed in the stage
    /// slot of Matches.
    /// </summary>
    internal sealed class ReleaseTargetDatesViewItem : ViewItem
    {
        public override IEnumerable<Entry> GetEntries(View view, DateRange range)
            => from t in DB.Calendars26_GetReleaseTargetDates(null, From(range), To(range))
               where view.Scope.Matches(t.Application_Id, t.Pipeline_Name, t.Target_Name)
               select new Entry(view, Utc(t.Start_Date, t.End_Date), $"{t.Application_Name} {t.Release_Name ?? t.Release_Number}: {t.Target_Name}");
    }

    /// <summary>The deployment windows of the gates of the pipelines that applications use, on each day of the range they allow.</summary>
    internal sealed class GateWindowDatesViewItem : ViewItem
    {
        public override IEnumerable<Entry> GetEntries(View view, DateRange range)
        {
            // Rows without an application are dropped. Distinct keeps each application–pipeline
            // pair once, so the same windows are not emitted twice.
            var used = DB.Pipelines_GetPipelinesUsedByApplications()
                .Where(p => p.Application_Id != null && view.Scope.Matches(p.Application_Id, p.Pipeline_Name, null))
                .Select(p => (ApplicationId: p.Application_Id.Value, p.Pipeline_Name))
                .Distinct();
            foreach (var (applicationId, pipelineName) in used)
            {
                var pipeline = PipelineCache.GetPipeline(applicationId, pipelineName)?.Pipeline;
                foreach (var stage in pipeline?.Stages ?? [])
                {
                    if (!view.Scope.Matches(applicationId, pipelineName, stage.Name) || !InEnvironment(view.Scope, stage))
                        continue;
                    foreach (var window in stage.Gate?.DeploymentWindows ?? [])
                    {
                        // A window whose start or end time does not parse is skipped without
                        // error.
                        if (!TimeOnly.TryParse(window.StartTime, out var start) || !TimeOnly.TryParse(window.EndTime, out var end))
                            continue;
                        // Walks day by day from the start day while the day is before the range
                        // end. For example, a range from Jan 1 to Jan 3 yields Jan 1 and Jan 2,
                        // and an end of Jan 3 at 01:00 adds Jan 3.
                        for (var day = From(range); day < range.End.UtcDateTime; day = day.AddDays(1))
                        {
                            // Null or empty Days means every day. Otherwise the DayOfWeek name,
                            // such as "Monday", must be listed, compared ignoring case.
                            if (window.Days?.Length > 0 && !window.Days.Contains(day.DayOfWeek.ToString(), StringComparer.OrdinalIgnoreCase))
                                continue;
                            // An end at or before the start runs into the next day. For example,
                            // 22:00–02:00 on Jan 1 ends Jan 2 at 02:00, and equal times give 24
                            // hours.
                            var to = end > start ? day.Add(end.ToTimeSpan()) : day.AddDays(1).Add(end.ToTimeSpan());
                            yield return new Entry(view, Utc(day.Add(start.ToTimeSpan()), to), $"{pipelineName} {stage.Name} window {window.StartTime}-{window.EndTime}");
                        }
                    }
                }
            }
        }
    }
}
