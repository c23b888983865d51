namespace Privobex.Web
{
    /// <summary>
    /// How <c>WUtil.FormatUtcDateTime</c> shows a UTC time: in the server's local time unless the name says UTC,
    /// relative ("5 minutes ago") for the relative and friendly forms.
    /// </summary>
    public enum DateTimeFormat
    {
        Default,
        Normal,
        Short,
        Long,
        Full,
        FullString,
        Friendly,
        Relative,
        RelativeShort,
        Utc,
        YearMonthDayHoursMinutesUTC,
        DateAndTime,
        DateAndTimeShort,
        DateAndMinutes,
        UserDate,
        ShortTime,
        ShortDate_ShortTime,
        RoundedDateTime,
        FullDateTimeWithSeconds,
        Enhanced,
        Date_Short_Time_12Hour,
        DateTimeWithoutQuotes,
        DateTimeMedium,
        Composed
    }
}
