/*
 * Event listener access that returns each listener with its filter rows. Every read goes through
 * ReadEventListeners, which pulls five result sets in a fixed order into one Outputs object, so
 * single and filtered reads share one shape. Saving takes the filters as delimited strings and
 * replaces them in a single procedure call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    /// <summary>
    /// Despite the singular name, it returns the same five-list shape as the multi-listener read;
    /// for one id the listener list holds at most one entry.
    /// </summary>
    public static Outputs.EventListeners_GetEventListeners EventListeners_GetEventListener(int? eventListenerId) => Context.Default.EventListeners_GetEventListener(eventListenerId);
    /// <summary>
    /// A null applicationId asks for every listener.
    /// </summary>
    public static Task<Outputs.EventListeners_GetEventListeners> EventListeners_GetEventListenersAsync(int? applicationId) => Context.Default.EventListeners_GetEventListenersAsync(applicationId);
    /// <summary>
    /// Events, applications and application groups are comma-separated ids or codes, and stages use
    /// the separator passed in stageNamesSeparator.
    /// </summary>
    public static void EventListeners_CreateOrUpdateEventListener(string eventListenerName, string configuration, string ownerUserName, bool active, string eventCodesCsv,
        string applicationIdsCsv, string applicationGroupIdsCsv, string stageNames, string stageNamesSeparator, int? eventListenerId)
        => Context.Default.EventListeners_CreateOrUpdateEventListener(eventListenerName, configuration, ownerUserName, active, eventCodesCsv, applicationIdsCsv, applicationGroupIdsCsv, stageNames, stageNamesSeparator, eventListenerId);

    partial class Outputs
    {
        /// <summary>Event listeners with their filters: events, applications, application groups, stages.</summary>
        public sealed class EventListeners_GetEventListeners
        {
            /// <summary>
            /// The listener rows themselves; the filter lists below relate to these.
            /// </summary>
            public List<EventListeners> EventListeners { get; init; }
            /// <summary>
            /// Event filter rows, the first of four filter sets read after the listeners.
            /// </summary>
            public List<EventListenerEvents> EventListenerEvents { get; init; }
            /// <summary>
            /// Application filter rows.
            /// </summary>
            public List<EventListenerApplications> EventListenerApplications { get; init; }
            /// <summary>
            /// Application group filter rows.
            /// </summary>
            public List<EventListenerApplicationGroups> EventListenerApplicationGroups { get; init; }
            /// <summary>
            /// Stage filter rows, read last.
            /// </summary>
            public List<EventListenerStages> EventListenerStages { get; init; }
        }
    }

    partial class Context
    {
        /// <summary>
        /// Runs the single-listener procedure and hands its reader to ReadEventListeners.
        /// </summary>
        public Outputs.EventListeners_GetEventListeners EventListeners_GetEventListener(int? eventListenerId) => ReadEventListeners(this.Sets("EventListeners_GetEventListener", eventListenerId));
        /// <summary>
        /// Awaits the reader before parsing; the parse itself is synchronous.
        /// </summary>
        public async Task<Outputs.EventListeners_GetEventListeners> EventListeners_GetEventListenerAsync(int? eventListenerId) => ReadEventListeners(await this.SetsAsync("EventListeners_GetEventListener", eventListenerId));
        /// <summary>The listeners that apply to the application (all for null).</summary>
        public Outputs.EventListeners_GetEventListeners EventListeners_GetEventListeners(int? applicationId) => ReadEventListeners(this.Sets("EventListeners_GetEventListeners", applicationId));
        /// <summary>
        /// Awaitable form of EventListeners_GetEventListeners with the same null meaning.
        /// </summary>
        public async Task<Outputs.EventListeners_GetEventListeners> EventListeners_GetEventListenersAsync(int? applicationId) => ReadEventListeners(await this.SetsAsync("EventListeners_GetEventListeners", applicationId));

        /// <summary>
        /// Without an id, a new listener owned by <paramref name="ownerUserName"/>; with one, the
        /// listener keeps its owner. Its filters are replaced by the lists given.
        /// </summary>
        public void EventListeners_CreateOrUpdateEventListener(string eventListenerName, string configuration, string ownerUserName, bool active, string eventCodesCsv,
            string applicationIdsCsv, string applicationGroupIdsCsv, string stageNames, string stageNamesSeparator, int? eventListenerId)
            => this.Call("EventListeners_CreateOrUpdateEventListener", eventListenerName, configuration, ownerUserName, active, eventCodesCsv, applicationIdsCsv, applicationGroupIdsCsv, stageNames, stageNamesSeparator, eventListenerId);
        /// <summary>
        /// Takes a non-nullable id, unlike the other methods in this file.
        /// </summary>
        public Task EventListeners_DeleteEventListenerAsync(int eventListenerId) => this.CallAsync("EventListeners_DeleteEventListener", eventListenerId);

        /// <summary>
        /// The Read calls must follow the order of the procedure's result sets: listeners, events,
        /// applications, application groups, stages. Reordering them would map one set's rows onto
        /// another type. Each set is fully materialized with ToList before the next is read.
        /// </summary>
        private static Outputs.EventListeners_GetEventListeners ReadEventListeners(StrongDataReader sets) => new()
        {
            EventListeners = sets.Read<EventListeners>().ToList(),
            EventListenerEvents = sets.Read<EventListenerEvents>().ToList(),
            EventListenerApplications = sets.Read<EventListenerApplications>().ToList(),
            EventListenerApplicationGroups = sets.Read<EventListenerApplicationGroups>().ToList(),
            EventListenerStages = sets.Read<EventListenerStages>().ToList()
        };
    }
}
