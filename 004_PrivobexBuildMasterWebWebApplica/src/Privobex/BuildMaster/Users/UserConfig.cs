/*
 * Reads and writes the current user's preferences as text values keyed by user name. Every
 * property goes through Get and Set, which do nothing outside a request.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;

namespace Privobex.BuildMaster.Users
{
    /// <summary>
    /// The signed-in user's own preferences, kept in the configuration table under "UserConfig.{user}.{name}".
    /// </summary>
    internal static class UserConfig
    {
        /// <summary>
        /// Only the exact text "true" reads as true. A missing value or any other text reads as
        /// false.
        /// </summary>
        public static bool DarkMode { get => Get(nameof(DarkMode)) == "true"; set => Set(nameof(DarkMode), value ? "true" : "false"); }
        public static bool HideDarkModePrompt { get => Get(nameof(HideDarkModePrompt)) == "true"; set => Set(nameof(HideDarkModePrompt), value ? "true" : "false"); }

        public static IEnumerable<int> FavoriteApplicationIds
        {
            // Parts that don't parse are dropped. For example, "3,x,7" gives 3 and 7, and a
            // missing value gives an empty list.
            get => (Get(nameof(FavoriteApplicationIds)) ?? string.Empty).Split(',').Select(AH.ParseInt).Where(i => i != null).Select(i => i.Value).ToList();
            // A null list is stored as an empty string.
            set => Set(nameof(FavoriteApplicationIds), string.Join(",", value ?? []));
        }

        /// <summary>Null for the server's own time zone.</summary>
        public static System.TimeZoneInfo TimeZone
        {
            // An empty or unknown zone id reads as null.
            get => Get(nameof(TimeZone)) is { Length: > 0 } id && System.TimeZoneInfo.TryFindSystemTimeZoneById(id, out var zone) ? zone : null;
            set => Set(nameof(TimeZone), value?.Id);
        }

        private static string Key(string name) => "UserConfig." + WebUserContext.UserInfo.Name + "." + name;

        // outside a request there is no user, and so no preferences
        private static string Get(string name) => WebUserContext.IsAvailable ? DB.Configuration_GetValue(Key(name))?.Value_Text : null;
        private static void Set(string name, string value)
        {
            if (WebUserContext.IsAvailable)
                DB.Configuration_SetValue(Key(name), value);
        }
    }
}
