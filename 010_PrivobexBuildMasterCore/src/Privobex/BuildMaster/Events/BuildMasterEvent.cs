using System;
using System.Collections.Generic;

namespace Privobex.BuildMaster.Events
{
    /// <summary>
    /// An event that happened in BuildMaster (a recorded event occurrence), as an event listener is given it:
    /// its code, the application it happened in, and the details recorded with it.
    /// </summary>
    public sealed class BuildMasterEvent
    {
        internal BuildMasterEvent(string eventCode, int? applicationId, IReadOnlyDictionary<string, object> details, int eventOccurrenceId)
        {
            this.EventCode = eventCode;
            this.ApplicationId = applicationId;
            this.Details = details;
            this.EventOccurrenceId = eventOccurrenceId;
        }

        public string EventCode { get; }
        public int? ApplicationId { get; }
        public int EventOccurrenceId { get; }
        /// <summary>The details recorded with the occurrence, by name (compared without regard to case).</summary>
        public IReadOnlyDictionary<string, object> Details { get; }

        /// <summary>The detail of that name as text, or null when the occurrence has none.</summary>
        public string GetDetail(string name) => this.Details.TryGetValue(name, out var value) ? value?.ToString() : null;

        public override string ToString() => this.EventCode;
    }
}
