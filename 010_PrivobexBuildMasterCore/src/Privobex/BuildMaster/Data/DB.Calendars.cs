/*
 * Reads and writes the older kind of calendar and its views through stored procedures. Each static
 * DB method hands its arguments to Context.Default. Each Context method calls the procedure of the
 * same name, passing the arguments in the same order, and maps any result rows to the table
 * classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    /// <summary>
    /// Calendar builds one Calendar per row here, then filters them by visibility or by who may
    /// manage them.
    /// </summary>
    public static List<Tables.Calendars> Calendars_GetCalendars() => Context.Default.Calendars_GetCalendars();
    public static Tables.Calendars Calendars_GetCalendar(int? calendarId) => Context.Default.Calendars_GetCalendar(calendarId);
    public static void Calendars_CreateOrUpdateCalendar(string calendarName, string calendarType_Code, string principalName, int? calendarId, string modifiedByUserName = null) => Context.Default.Calendars_CreateOrUpdateCalendar(calendarName, calendarType_Code, principalName, calendarId, modifiedByUserName);
    public static void Calendars_DeleteCalendar(int? calendarId) => Context.Default.Calendars_DeleteCalendar(calendarId);
    public static void Calendars_DeleteCalendarView(int? calendarViewId) => Context.Default.Calendars_DeleteCalendarView(calendarViewId);
    /// <summary>
    /// The run state is passed as its code string, and a null application id covers every
    /// application.
    /// </summary>
    public static List<Calendars_GetDeployments> Calendars_GetDeployments(string executionRunState_Code, DateTime startDate, DateTime endDate, int? applicationId)
        => Context.Default.Calendars_GetDeployments(executionRunState_Code, startDate, endDate, applicationId);

    partial class Context
    {
        /// <summary>Every calendar (the older kind), by name.</summary>
        public List<Tables.Calendars> Calendars_GetCalendars() => this.Rows<Tables.Calendars>("Calendars_GetCalendars");
        /// <summary>
        /// Only the first row is used. When the id matches nothing the result is null, which
        /// Calendar.Create returns as "no such calendar".
        /// </summary>
        public Tables.Calendars Calendars_GetCalendar(int? calendarId) => this.Rows<Tables.Calendars>("Calendars_GetCalendar", calendarId).FirstOrDefault();
        /// <summary>A new calendar when no id is given; either way stamped as modified now (by the user, when one is given).</summary>
        public void Calendars_CreateOrUpdateCalendar(string calendarName, string calendarType_Code, string principalName, int? calendarId, string modifiedByUserName = null)
            => this.Call("Calendars_CreateOrUpdateCalendar", calendarName, calendarType_Code, principalName, calendarId, modifiedByUserName);
        /// <summary>The calendar's views go with it.</summary>
        public void Calendars_DeleteCalendar(int? calendarId) => this.Call("Calendars_DeleteCalendar", calendarId);
        /// <summary>
        /// Calendar.Views addresses a view by its position. Deleting one moves every later view up
        /// a place the next time the list is loaded.
        /// </summary>
        public void Calendars_DeleteCalendarView(int? calendarViewId) => this.Call("Calendars_DeleteCalendarView", calendarViewId);
        /// <summary>The application's (or every) deployment in that run state that ran between the two days, both included.</summary>
        public List<Calendars_GetDeployments> Calendars_GetDeployments(string executionRunState_Code, DateTime startDate, DateTime endDate, int? applicationId)
            => this.Rows<Calendars_GetDeployments>("Calendars_GetDeployments", executionRunState_Code, startDate, endDate, applicationId);
    }
}
