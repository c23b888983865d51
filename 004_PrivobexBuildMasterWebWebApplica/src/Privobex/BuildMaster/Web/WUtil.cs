using System.Globalization;
using System.Text;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors;
using Privobex.Web;

namespace Privobex.BuildMaster.Web
{
    /// <summary>
    /// Formatting and small checks shared by the web application's pages.
    /// </summary>
    public static class WUtil
    {
        /// <summary>
        /// Shows a time stored in UTC (dates read from the database carry no kind and are taken as UTC).
        /// </summary>
        public static string FormatUtcDateTime(this DateTime utcDate, DateTimeFormat format = DateTimeFormat.Default)
        {
            var utc = utcDate.Kind == DateTimeKind.Local ? utcDate.ToUniversalTime() : DateTime.SpecifyKind(utcDate, DateTimeKind.Utc);
            var local = utc.ToLocalTime();
            var culture = CultureInfo.CurrentCulture;
            return format switch
            {
                DateTimeFormat.Short or DateTimeFormat.DateAndTime or DateTimeFormat.ShortDate_ShortTime => local.ToString("g", culture),
                DateTimeFormat.Long => local.ToString("f", culture),
                DateTimeFormat.Full or DateTimeFormat.FullString => local.ToString("F", culture),
                DateTimeFormat.Friendly => (DateTime.UtcNow - utc).Duration() < TimeSpan.FromDays(7) ? FormatRelative(utc, false) : local.ToString("D", culture),
                DateTimeFormat.Relative => FormatRelative(utc, false),
                DateTimeFormat.RelativeShort => FormatRelative(utc, true),
                DateTimeFormat.Utc => utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC",
                DateTimeFormat.YearMonthDayHoursMinutesUTC => utc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC",
                DateTimeFormat.DateAndTimeShort => local.ToString("MMM d, HH:mm", culture),
                DateTimeFormat.DateAndMinutes or DateTimeFormat.DateTimeWithoutQuotes => local.ToString("yyyy-MM-dd HH:mm", culture),
                DateTimeFormat.UserDate => local.ToString("D", culture),
                DateTimeFormat.ShortTime => local.ToString("t", culture),
                DateTimeFormat.RoundedDateTime => new DateTime(local.Ticks - local.Ticks % TimeSpan.TicksPerMinute + (local.Second >= 30 ? TimeSpan.TicksPerMinute : 0), local.Kind).ToString("g", culture),
                DateTimeFormat.FullDateTimeWithSeconds => local.ToString("yyyy-MM-dd HH:mm:ss", culture),
                DateTimeFormat.Enhanced => local.ToString("ddd, MMM d, yyyy h:mm tt", culture),
                DateTimeFormat.Date_Short_Time_12Hour => local.ToString("d", culture) + " " + local.ToString("h:mm tt", culture),
                DateTimeFormat.DateTimeMedium => local.ToString("MMM d, yyyy HH:mm", culture),
                DateTimeFormat.Composed => local.ToString("MMM d, yyyy", culture) + " at " + local.ToString("t", culture),
                _ => local.ToString("G", culture)
            };
        }
        /// <summary>
        /// An empty string when there is no time.
        /// </summary>
        public static string FormatUtcDateTime(this DateTime? utcDate, DateTimeFormat format = DateTimeFormat.Default) => utcDate.HasValue ? utcDate.Value.FormatUtcDateTime(format) : string.Empty;

        /// <summary>
        /// Who did something and when, e.g. "5 minutes ago by admin".
        /// </summary>
        public static string FormatFriendlyUserActionTime(string userName, DateTime utcDate, DateTimeFormat format = DateTimeFormat.Relative)
        {
            var when = utcDate.FormatUtcDateTime(format);
            return string.IsNullOrEmpty(userName) ? when : when + " by " + userName;
        }
        public static string FormatFriendlyUserActionTime(string userName, DateTime? utcDate, DateTimeFormat format = DateTimeFormat.Relative) => utcDate.HasValue ? FormatFriendlyUserActionTime(userName, utcDate.Value, format) : "by " + userName;

        private static string FormatRelative(DateTime utc, bool brief)
        {
            var span = DateTime.UtcNow - utc;
            var future = span < TimeSpan.Zero;
            span = span.Duration();
            if (span < TimeSpan.FromMinutes(1))
                return brief ? "now" : "just now";

            (double count, string unit, string shortUnit) = span.TotalHours < 1 ? (span.TotalMinutes, "minute", "m")
                : span.TotalDays < 1 ? (span.TotalHours, "hour", "h")
                : span.TotalDays < 30 ? (span.TotalDays, "day", "d")
                : span.TotalDays < 365 ? (span.TotalDays / 30, "month", "mo")
                : (span.TotalDays / 365, "year", "y");

            int n = (int)Math.Floor(count);
            var text = brief ? n + shortUnit : n + " " + unit + (n == 1 ? "" : "s");
            return future ? "in " + text : text + " ago";
        }

        public static string FormatSize(long bytes) => bytes.FormatSize();
        public static string FormatCount(long count) => count.ToString("N0", CultureInfo.CurrentCulture);

        /// <summary>
        /// Black or white, whichever reads better on the given "#rrggbb" (or "#rgb") background; black when the color
        /// can't be read.
        /// </summary>
        public static string GetContrastingTextColor(this string backgroundColor)
        {
            var hex = backgroundColor?.Trim().TrimStart('#') ?? string.Empty;
            if (hex.Length == 3)
                hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
                return "#000000";

            int r = (rgb >> 16) & 0xff, g = (rgb >> 8) & 0xff, b = rgb & 0xff;
            // perceived brightness (ITU-R BT.601 weights)
            return (r * 299 + g * 587 + b * 114) / 1000 >= 128 ? "#000000" : "#ffffff";
        }

        /// <summary>
        /// True for a path on this site ("/applications"), false for anything that could lead elsewhere
        /// ("http://...", "//host", "/\host").
        /// </summary>
        public static bool IsLocalUrl(string url)
        {
            if (string.IsNullOrEmpty(url) || url[0] != '/')
                return false;
            return url.Length == 1 || (url[1] != '/' && url[1] != '\\');
        }

        /// <summary>
        /// An id for an element from its text: lower case letters and digits, other runs become one "-".
        /// </summary>
        public static string GetHtmlId(string text)
        {
            var sb = new StringBuilder();
            foreach (var c in text ?? string.Empty)
            {
                if (char.IsAsciiLetterOrDigit(c))
                    sb.Append(char.ToLowerInvariant(c));
                else if (sb.Length > 0 && sb[^1] != '-')
                    sb.Append('-');
            }
            return sb.ToString().TrimEnd('-');
        }

        /// <summary>
        /// "Daily", "Weekly" or "Monthly" for a cron expression that the schedule pickers build, otherwise "Custom".
        /// </summary>
        public static string CategorizeCronExpression(string cronExpression)
        {
            var type = new SimpleCronExpression(cronExpression).ScheduleType;
            return type is SimpleCronExpressionType.Daily or SimpleCronExpressionType.Weekly or SimpleCronExpressionType.Monthly
                ? type.ToString()
                : nameof(SimpleCronExpressionType.Custom);
        }

        public static class SystemHealth
        {
            /// <summary>
            /// A licence key is missing, invalid, expired or not activated past its grace period.
            /// </summary>
            public static bool LicenseError
            {
                get
                {
                    var info = LicensingInformation.Current;
                    return !info.IsValid && !info.InActivationGracePeriod;
                }
            }
        }

        public static class Authentication
        {
            /// <summary>
            /// More than one of user name and password, integrated and SAML log-in is turned on.
            /// </summary>
            public static bool IsMultipleLoginMethodsEnabled =>
                new[] { BuildMasterConfig.Web.UsernamePasswordAuthenticationEnabled, BuildMasterConfig.Web.IntegratedAuthenticationEnabled, BuildMasterConfig.Web.SAMLAuthenticationEnabled }.Count(e => e) > 1;
        }
    }
}
