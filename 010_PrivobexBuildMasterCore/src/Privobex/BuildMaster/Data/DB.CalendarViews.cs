using System.Collections.Generic;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static List<CalendarViews> CalendarViews_GetCalendarViews(int? calendarId) => Context.Default.CalendarViews_GetCalendarViews(calendarId);
    public static void CalendarViews_CreateOrUpdateCalendarView(int? calendarId, string configuration, int? calendarViewId) => Context.Default.CalendarViews_CreateOrUpdateCalendarView(calendarId, configuration, calendarViewId);

    partial class Context
    {
        /// <summary>The calendar's views in the order they were created.</summary>
        public List<CalendarViews> CalendarViews_GetCalendarViews(int? calendarId) => this.Rows<CalendarViews>("CalendarViews_GetCalendarViews", calendarId);
        /// <summary>A new view when no id (or an unknown one) is given.</summary>
        public void CalendarViews_CreateOrUpdateCalendarView(int? calendarId, string configuration, int? calendarViewId) => this.Call("CalendarViews_CreateOrUpdateCalendarView", calendarId, configuration, calendarViewId);
    }
}
