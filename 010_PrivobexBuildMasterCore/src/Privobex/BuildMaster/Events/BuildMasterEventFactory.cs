/*
 * Makes the event that listeners receive, checking the code and copying the details into a
 * dictionary that ignores case.
 */
using System;
using System.Collections.Generic;

namespace Privobex.BuildMaster.Events
{
    /// <summary>Makes the event that listeners are given from a recorded event occurrence.</summary>
    public static class BuildMasterEventFactory
    {
        public static BuildMasterEvent CreateEventWithDetails(string eventCode, int? applicationId, IDictionary<string, object> details, int eventOccurrenceId)
        {
            // Throws for a null or empty event code.
            ArgumentException.ThrowIfNullOrEmpty(eventCode);

            // The details are copied, so later changes to the caller's dictionary do not reach the
            // event. Null details become empty. Keys that differ only in case make the copy throw.
            return new BuildMasterEvent(
                eventCode,
                applicationId,
                new Dictionary<string, object>(details ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase),
                eventOccurrenceId
            );
        }
    }
}
