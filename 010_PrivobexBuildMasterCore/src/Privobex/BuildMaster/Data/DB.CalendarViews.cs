namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static void CalendarViews_CreateOrUpdateCalendarView(int? calendarId, string configuration, int? calendarViewId) => Context.Default.CalendarViews_CreateOrUpdateCalendarView(calendarId, configuration, calendarViewId);

    partial class Context
    {
        /// <summary>A new view when no id (or an unknown one) is given.</summary>
        public void CalendarViews_CreateOrUpdateCalendarView(int? calendarId, string configuration, int? calendarViewId) => this.Call("CalendarViews_CreateOrUpdateCalendarView", calendarId, configuration, calendarViewId);
    }
}
