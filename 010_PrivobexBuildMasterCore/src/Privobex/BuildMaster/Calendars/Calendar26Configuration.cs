using System.Collections.Generic;
using System.Linq;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Calendars
{
    /// <summary>What a calendar (the newer kind) shows; stored as persisted XML in Calendar_Configuration.</summary>
    public sealed class Calendar26Configuration
    {
        /// <summary>The applications it shows; none shows all.</summary>
        [Persistent]
        public int[] ApplicationIds { get; set; } = [];
        [Persistent]
        public bool ShowPastDeployments { get; set; }
        [Persistent]
        public bool ShowOnlyLastStage { get; set; }
        [Persistent]
        public bool ShowScheduledDeployments { get; set; }
        [Persistent]
        public bool ShowTargetDates { get; set; }
        [Persistent]
        public bool ShowGeneratedDates { get; set; }
        [Persistent]
        public bool HideWeekends { get; set; }

        /// <summary>The chosen applications that still exist.</summary>
        public IEnumerable<ApplicationId> Applications => (this.ApplicationIds ?? []).Select(id => new ApplicationId(id)).Where(a => a.Name != null);
    }
}
