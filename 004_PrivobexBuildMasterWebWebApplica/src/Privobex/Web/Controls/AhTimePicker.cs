using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Renders a text input field with a timepicker attached to it.
    /// </summary>
    public sealed class AhTimePicker : AhTextInput, IMandatoryClientIdPolicyContainer
    {
        /// <summary>
        /// Alternation of .NET time-format tokens; each token gets its own numbered group so the
        /// match can be mapped back to its replacement.
        /// </summary>
        private static readonly Regex TimeFormatRegex;
        private static readonly string[] TimeFormatReplacements;

        Boolean? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

        static AhTimePicker()
        {
            // Order matters: the lookaround patterns for a lone "h" or "H" come before "hh"/"HH"
            // so a single letter is never taken as half of a pair. The list index plus one becomes
            // the group name.
            var replacements = new Dictionary<string, string>
            {
                { "(?<!h)h(?!h)", "g" }, // single-hour
                { "(?<!H)H(?!H)", "G" }, // 24-hour single-hour
                { "hh", "h" }, // double-hour
                { "HH", "H" }, // 24-hour double-hour
                { "m{1,2}", "i" }, // minutes
                { "s{1,2}", "s" }, // seconds
                { "t{1,2}", "a" } // am/pm
            }.ToList();

            // ExplicitCapture means only the named groups capture, so group N succeeding
            // identifies replacement N-1. For example "h:mm tt" becomes "g:i a".
            TimeFormatRegex = new Regex(
                string.Join("|", replacements.Select((p, i) => string.Format("(?<{0}>{1})", i + 1, p.Key))),
                RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant
            );
            TimeFormatReplacements = (from p in replacements select p.Value).ToArray();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AhTimePicker"/> class.
        /// </summary>
        public AhTimePicker()
            : base()
        {
            // Falls back to the current culture's short time pattern, for example "h:mm tt" under
            // en-US.
            if (string.IsNullOrEmpty(this.TimeFormat))
                this.TimeFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;

            this.Width = 100;
        }

        /// <summary>
        /// The value in this control is considered valid if this control is null or contains a valid time
        /// based on the value's culture and chosen time format.
        /// </summary>
        protected override async Task<ValidationResults> ValidateAsync()
        {
            var baseResult = await base.ValidateAsync();
            if (!baseResult.IsValid)
                return baseResult;

            // An empty value is valid here; required-ness is left to the base validation.
            if (!string.IsNullOrEmpty(this.Value))
            {
                if (!this.TimeFromMidnight.HasValue)
                    return new ValidationResults(false, "Time format is invalid");
            }

            return true;
        }

        /// <summary>
        /// Gets or sets a value indicating the time format that the time picker will use.
        /// </summary>
        /// <remarks>
        /// Uses the same syntax as jQuery's timepicker plugin.
        /// </remarks>
        public string TimeFormat { get; set; }
        /// <summary>
        /// Gets or sets a value indicating the time of day in this text input as a <see cref="TimeSpan"/>.
        /// </summary>
        public TimeSpan? TimeFromMidnight
        {
            get
            {
                DateTime dt;
                // Parsing uses only the format's short time pattern, and NoCurrentDateDefault
                // leaves the date at its minimum, so only TimeOfDay is meaningful.
                if (DateTime.TryParse(this.Value, new DateTimeFormatInfo() { ShortTimePattern = this.TimeFormat }, DateTimeStyles.NoCurrentDateDefault, out dt))
                    return dt.TimeOfDay;
                else
                    return null;
            }
            set
            {
                // Adding the span to DateTime.MinValue yields a DateTime that can be formatted
                // with a time pattern. A span of one day or more rolls over into the date and is
                // lost from the text.
                if (value != null)
                    this.Value = (DateTime.MinValue + value.Value).ToString(this.TimeFormat);
                else
                    this.Value = null;
            }
        }

        /// <summary>
        /// Returns a value indicating the client resources used by this control.
        /// </summary>
        protected override IEnumerable<ClientResource> GetClientResources()
        {
            return new ClientResource[]
            {
                PrivobexLibCR.jquery_timepicker
            };
        }
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            base.WriteHtml(writer);

            writer.WriteStartTag("script");
            writer.WriteAttribute("type", "text/JavaScript");
            // Braces are doubled because this is a format string. The picker list is sized to the
            // input's width when shown.
            writer.Write(@"$('#{0}').timepicker({{timeFormat:{1}}}).bind('showTimepicker',function(e){{$('#{0}').data('timepicker-list').width('{2}');}});",
                this.ID,
                HttpUtility.JavaScriptStringEncode(
                    ConvertTimePattern((this.TimeFormat)), true
                ),
                this.Width
            );
            writer.WriteEndTag();
        }

        /// <summary>
        /// Converts a .NET time pattern into the timepicker plugin's token syntax.
        /// </summary>
        private static string ConvertTimePattern(string timePattern)
        {
            return TimeFormatRegex.Replace(
                timePattern,
                m => TimeFormatReplacements[m.Groups.Cast<Group>().Select((g, i) => g.Success ? i : 0).Where(i => i > 0).First() - 1]
            );
        }
    }
}
