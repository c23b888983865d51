using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Security;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Calendars
{
    /// <summary>A calendar (the older kind) and its views, in the order they were created.</summary>
    public sealed class Calendar
    {
        private readonly Lazy<List<View>> views;

        private Calendar(Data.Tables.Calendars data)
        {
            this.Data = data;
            this.views = new(() => DB.CalendarViews_GetCalendarViews(data.Calendar_Id).Select(View.Create).Where(v => v != null).ToList());
        }

        public Data.Tables.Calendars Data { get; }
        public CalendarType Type => ConvertType(this.Data.CalendarType_Code);
        /// <summary>Its views; a view is addressed by its position here.</summary>
        public List<View> Views => this.views.Value;

        /// <summary>Null when no id is given or there is no such calendar.</summary>
        public static Calendar Create(int? calendarId) => calendarId is int id && DB.Calendars_GetCalendar(id) is { } row ? new Calendar(row) : null;

        /// <summary>The global calendars, those of the user's groups and the user's own.</summary>
        public static IEnumerable<Calendar> EnumerateUserCalendars(UserContext userContext) => All().Where(c => c.IsVisibleToUser(userContext));
        public static IEnumerable<Calendar> EnumerateCalendarsManageableByUser(UserContext userContext) => All().Where(c => c.IsManangeableByUser(userContext));

        /// <summary>Those who may configure BuildMaster manage every calendar; anyone else only their own personal ones.</summary>
        public bool IsManangeableByUser(UserContext userContext)
        {
            if (userContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster))
                return true;
            return this.Type == CalendarType.Personal && IsUser(userContext, this.Data.Principal_Name);
        }

        public static string ConvertType(CalendarType? type) => type switch
        {
            CalendarType.Core => "G",
            CalendarType.Shared => "T",
            CalendarType.Personal => "P",
            _ => null
        };
        public static CalendarType ConvertType(string code) => code?.Trim() switch
        {
            "G" => CalendarType.Core,
            "T" => CalendarType.Shared,
            "P" => CalendarType.Personal,
            _ => throw new ArgumentOutOfRangeException(nameof(code), code, "Unknown calendar type code.")
        };

        private bool IsVisibleToUser(UserContext userContext) => this.Type switch
        {
            CalendarType.Core => true,
            CalendarType.Shared => !string.IsNullOrEmpty(this.Data.Principal_Name) && userContext.UserInfo.IsMemberOfGroup(this.Data.Principal_Name),
            _ => IsUser(userContext, this.Data.Principal_Name)
        };
        private static bool IsUser(UserContext userContext, string name) => !string.IsNullOrEmpty(name) && string.Equals(userContext.UserInfo.Name, name, StringComparison.OrdinalIgnoreCase);
        private static IEnumerable<Calendar> All() => DB.Calendars_GetCalendars().Select(r => new Calendar(r));
    }
}
