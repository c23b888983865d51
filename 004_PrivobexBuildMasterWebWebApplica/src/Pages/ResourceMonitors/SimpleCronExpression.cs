/*
 * Converts between Quartz cron expressions and a simple schedule model of daily, weekly or monthly
 * runs at one time of day. The Build methods write seven-field expressions: seconds, minutes,
 * hours, day of month, month, day of week and year. The constructor validates an expression with
 * Quartz and classifies it, and anything that does not fit the simple forms becomes Custom.
 * GetDescription turns the parsed state into text, and GetNextRunTime asks Quartz for the next
 * firing time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Quartz;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors;

internal enum SimpleCronExpressionType
{
    None = 0,
    Daily,
    Weekly,
    Monthly,
    Custom
}

internal struct SimpleCronExpression
{
    public string CronExpressionValue { get; }
    public bool IsValid { get; }
    public SimpleCronExpressionType? ScheduleType { get; }
    public int? DayOfMonth { get; }
    public IEnumerable<string> Weekdays { get; }
    public TimeSpan? TimeFromMidnight { get; }

    /// <summary>
    /// Maps three-letter upper-case codes such as MON to full day names; BuildWeekly produces the
    /// same code form from DayOfWeek values.
    /// </summary>
    private static readonly Dictionary<string, string> dayCodes = new[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" }.ToDictionary(k => k[..3].ToUpper());

    /// <summary>
    /// Cron time fields run seconds, minutes, hours, so 09:30:00 becomes "0 30 9"; the day part of
    /// the span is not written.
    /// </summary>
    private static string cronTime(TimeSpan t) => $"{t.Seconds} {t.Minutes} {t.Hours}";

    public static SimpleCronExpression BuildDaily(TimeSpan timeFromMidnight)
    {
        return new SimpleCronExpression(cronTime(timeFromMidnight) + " ? * * *");
    }

    public static SimpleCronExpression BuildWeekly(TimeSpan timeFromMidnight, IEnumerable<DayOfWeek> daysofWeek)
    {
        var dayList = string.Join(",", daysofWeek.Select(d => d.ToString()[..3].ToUpper()));
        dayList = Privobex.AH.CoalesceString(dayList, "*");
        var cronTime = SimpleCronExpression.cronTime(timeFromMidnight);
        // For Monday and Wednesday at 09:30 this yields "0 30 9 ? * MON,WED *". Day of month is ?
        // because Quartz needs one of the two day fields to be ?.
        return new SimpleCronExpression(cronTime + " ? * " + dayList + " *");
    }

    public static SimpleCronExpression BuildMonthly(TimeSpan timeFromMidnight, int dayOfMon)
    {
        // Day 15 at 09:30 gives "0 30 9 15 * ? *".
        return new SimpleCronExpression($"{cronTime(timeFromMidnight)} {dayOfMon} * ? *");
    }

    public SimpleCronExpression(string chronExpression)
    {
        this.CronExpressionValue = chronExpression;
        this.ScheduleType = null;
        this.DayOfMonth = null;
        this.Weekdays = [];
        this.TimeFromMidnight = null;
        // An invalid expression leaves every parsed property null or empty, and GetDescription
        // reports it as invalid.
        this.IsValid = !string.IsNullOrEmpty(chronExpression) && CronExpression.IsValidExpression(chronExpression);
        if (!this.IsValid)
            return;

        var cronParts = Regex.Split(chronExpression, @"\s+");
        // A valid expression with a different field count keeps ScheduleType null, which
        // GetDescription shows as unknown.
        if (cronParts.Length is not 6 and not 7)
            return;

        var (seconds, minutes, hours, dayOfMonth, month, dayOfWeek) = (Privobex.AH.ParseInt(cronParts[0]), Privobex.AH.ParseInt(cronParts[1]), Privobex.AH.ParseInt(cronParts[2]), cronParts[3], cronParts[4], cronParts[5].Split(','));
        var year = cronParts.Length == 7 ? cronParts[6] : "*";

        // Any time field that does not parse as a whole number, such as 0/15, or any fixed month
        // or year makes the schedule Custom.
        if (hours == null || minutes == null || seconds == null || year != "*" || month != "*")
        {
            this.ScheduleType = SimpleCronExpressionType.Custom;
            return;
        }

        if (Privobex.AH.ParseInt(dayOfMonth) != null && dayOfWeek.Length == 1 && dayOfWeek[0] == "?")
        {
            this.ScheduleType = SimpleCronExpressionType.Monthly;
            this.DayOfMonth = Privobex.AH.ParseInt(dayOfMonth);
        }
        else if (dayOfWeek.All(v => dayCodes.ContainsKey(v)) && dayOfMonth == "?")
        {
            this.ScheduleType = SimpleCronExpressionType.Weekly;
            this.Weekdays = dayOfWeek.Select(c => dayCodes[c]).ToHashSet();
        }
        else if (dayOfMonth == "?" && dayOfWeek.Length == 1 && dayOfWeek[0] == "*")
        {
            this.ScheduleType = SimpleCronExpressionType.Daily;
        }
        else
        {
            this.ScheduleType = SimpleCronExpressionType.Custom;
            return;
        }

        // Reached only for Daily, Weekly and Monthly, where all three time fields parsed as
        // numbers.
        this.TimeFromMidnight = new TimeSpan(hours.Value, minutes.Value, seconds.Value);
    }

    public string GetDescription()
    {
        if (!this.IsValid)
            return "(invalid: " + this.CronExpressionValue + ")";

        // Formats the time with the current culture's short time pattern; Custom schedules show
        // the raw expression instead.
        var time = (DateTime.Today + this.TimeFromMidnight.GetValueOrDefault()).ToShortTimeString();
        var weekdays = string.Join(", ", this.Weekdays);

        return this.ScheduleType switch
        {
            SimpleCronExpressionType.Daily => " daily at " + time,
            SimpleCronExpressionType.Weekly => " weekly (" + weekdays + ") at " + time,
            SimpleCronExpressionType.Monthly => $" monthly (day {this.DayOfMonth}) at {time}",
            SimpleCronExpressionType.Custom => " on a recurring basis (" + this.CronExpressionValue + ")",
            _ => $"(unknown: {this.ScheduleType})",
        };
    }

    public DateTime? GetNextRunTime()
    {
        if (!this.IsValid)
            return null;
        // Quartz returns null when no firing time remains after now; otherwise the offset is
        // converted to a UTC DateTime.
        return new CronExpression(this.CronExpressionValue)
            .GetNextValidTimeAfter(DateTime.UtcNow)?.UtcDateTime;
    }
}
