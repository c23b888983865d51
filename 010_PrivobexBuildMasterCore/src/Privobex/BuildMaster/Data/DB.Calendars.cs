using System;
using System.Collections.Generic;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static void Calendars_CreateOrUpdateCalendar(string calendarName, string calendarType_Code, string principalName, int? calendarId) => Context.Default.Calendars_CreateOrUpdateCalendar(calendarName, calendarType_Code, principalName, calendarId);
    public static void Calendars_DeleteCalendar(int? calendarId) => Context.Default.Calendars_DeleteCalendar(calendarId);
    public static void Calendars_DeleteCalendarView(int? calendarViewId) => Context.Default.Calendars_DeleteCalendarView(calendarViewId);
    public static List<Calendars_GetDeployments> Calendars_GetDeployments(string executionRunState_Code, DateTime startDate, DateTime endDate, int? applicationId)
        => Context.Default.Calendars_GetDeployments(executionRunState_Code, startDate, endDate, applicationId);

    partial class Context
    {
        /// <summary>A new calendar when no id is given.</summary>
        public void Calendars_CreateOrUpdateCalendar(string calendarName, string calendarType_Code, string principalName, int? calendarId)
            => this.Call("Calendars_CreateOrUpdateCalendar", calendarName, calendarType_Code, principalName, calendarId);
        /// <summary>The calendar's views go with it.</summary>
        public void Calendars_DeleteCalendar(int? calendarId) => this.Call("Calendars_DeleteCalendar", calendarId);
        public void Calendars_DeleteCalendarView(int? calendarViewId) => this.Call("Calendars_DeleteCalendarView", calendarViewId);
        /// <summary>The application's (or every) deployment in that run state that ran between the two days, both included.</summary>
        public List<Calendars_GetDeployments> Calendars_GetDeployments(string executionRunState_Code, DateTime startDate, DateTime endDate, int? applicationId)
            => this.Rows<Calendars_GetDeployments>("Calendars_GetDeployments", executionRunState_Code, startDate, endDate, applicationId);
    }
}
