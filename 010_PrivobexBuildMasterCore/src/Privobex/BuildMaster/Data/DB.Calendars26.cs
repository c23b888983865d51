using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static List<Calendars26> Calendars26_GetCalendars() => Context.Default.Calendars26_GetCalendars();
    public static Calendars26 Calendars26_GetCalendar(int? calendarId) => Context.Default.Calendars26_GetCalendar(calendarId);
    public static void Calendars26_CreateOrUpdateCalendar(string calendarName, string configuration, int? calendarId) => Context.Default.Calendars26_CreateOrUpdateCalendar(calendarName, configuration, calendarId);
    public static void Calendars26_DeleteCalendar(int? calendarId) => Context.Default.Calendars26_DeleteCalendar(calendarId);
    public static List<BuildPromotionsScheduled_Extended> Calendars26_GetScheduledPromotions(int? calendarId, DateTime startDate, DateTime endDate) => Context.Default.Calendars26_GetScheduledPromotions(calendarId, startDate, endDate);
    public static List<ReleaseTargetDates_Extended> Calendars26_GetReleaseTargetDates(int? calendarId, DateTime startDate, DateTime endDate) => Context.Default.Calendars26_GetReleaseTargetDates(calendarId, startDate, endDate);

    partial class Context
    {
        public List<Calendars26> Calendars26_GetCalendars() => this.Rows<Calendars26>("Calendars26_GetCalendars");
        public Calendars26 Calendars26_GetCalendar(int? calendarId) => this.Rows<Calendars26>("Calendars26_GetCalendar", calendarId).FirstOrDefault();
        /// <summary>A new calendar when no id is given; a duplicate name is refused by the unique key.</summary>
        public void Calendars26_CreateOrUpdateCalendar(string calendarName, string configuration, int? calendarId) => this.Call("Calendars26_CreateOrUpdateCalendar", calendarName, configuration, calendarId);
        public void Calendars26_DeleteCalendar(int? calendarId) => this.Call("Calendars26_DeleteCalendar", calendarId);
        /// <summary>The scheduled promotions between the two days (both included) of the applications that the calendar shows.</summary>
        public List<BuildPromotionsScheduled_Extended> Calendars26_GetScheduledPromotions(int? calendarId, DateTime startDate, DateTime endDate)
            => this.Rows<BuildPromotionsScheduled_Extended>("Calendars26_GetScheduledPromotions", calendarId, startDate, endDate);
        /// <summary>The release target dates that overlap the two days (both included), of the applications that the calendar shows.</summary>
        public List<ReleaseTargetDates_Extended> Calendars26_GetReleaseTargetDates(int? calendarId, DateTime startDate, DateTime endDate)
            => this.Rows<ReleaseTargetDates_Extended>("Calendars26_GetReleaseTargetDates", calendarId, startDate, endDate);
    }
}
