/*
 * Reads a calendar's display settings from Calendar_Configuration XML on first access and caches
 * them. When deserialization fails or yields null, a new configuration with all four Show flags
 * true is built and cached instead. Later changes to Calendar_Configuration are therefore not seen
 * on this row.
 */
using Privobex.BuildMaster.Calendars;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Data.Tables
{
    partial class Calendars26
    {
        private Calendar26Configuration configuration;

        /// <summary>Read from <see cref="Calendar_Configuration"/>; the defaults (all shown) when none is stored.</summary>
        public Calendar26Configuration Calendar26Configuration => this.configuration ??= (Persistence.TryDeserializeFromPersistedObjectXml<Calendar26Configuration>(this.Calendar_Configuration, out var c, true) ? c : null)
            ?? new Calendar26Configuration { ShowPastDeployments = true, ShowScheduledDeployments = true, ShowTargetDates = true, ShowGeneratedDates = true };
    }
}
