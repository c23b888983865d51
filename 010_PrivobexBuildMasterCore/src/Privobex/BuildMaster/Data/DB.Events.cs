/*
 * Reads event occurrences, either one occurrence with its details or a list filtered by
 * application, count and a starting occurrence. The static DB methods forward each call to
 * Context.Default. The Context methods pass a call name and its arguments, in parameter order, to
 * Rows or Sets or their async forms. The single-occurrence call yields two result sets, and
 * ReadEventOccurrence maps them into one Outputs object for both the sync and the async path.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static Outputs.Events_GetEventOccurrence Events_GetEventOccurrence(int eventOccurrenceId) => Context.Default.Events_GetEventOccurrence(eventOccurrenceId);
    public static Task<Outputs.Events_GetEventOccurrence> Events_GetEventOccurrenceAsync(int eventOccurrenceId) => Context.Default.Events_GetEventOccurrenceAsync(eventOccurrenceId);
    /// <summary>
    /// Every filter is optional, and a null is passed through unchanged in the same position as its
    /// parameter.
    /// </summary>
    public static List<EventOccurences_Extended> Events_GetEventOccurrences(int? applicationId = null, int? numberOfRows = null, int? afterEventOccurrenceId = null)
        => Context.Default.Events_GetEventOccurrences(applicationId, numberOfRows, afterEventOccurrenceId);
    public static Task<List<EventOccurences_Extended>> Events_GetEventOccurrencesAsync(int? applicationId = null, int? numberOfRows = null, int? afterEventOccurrenceId = null)
        => Context.Default.Events_GetEventOccurrencesAsync(applicationId, numberOfRows, afterEventOccurrenceId);

    partial class Outputs
    {
        /// <summary>The occurrence (one row, or none) and its details.</summary>
        public sealed class Events_GetEventOccurrence
        {
            /// <summary>
            /// This is a list even though at most one row is expected, so an empty list means no
            /// occurrence was found; check Count before indexing.
            /// </summary>
            public List<EventOccurences_Extended> EventOccurences_Extended { get; init; }
            public List<EventOccurenceDetails> EventOccurenceDetails { get; init; }
        }
    }

    partial class Context
    {
        public Outputs.Events_GetEventOccurrence Events_GetEventOccurrence(int eventOccurrenceId) => ReadEventOccurrence(this.Sets("Events_GetEventOccurrence", eventOccurrenceId));
        public async Task<Outputs.Events_GetEventOccurrence> Events_GetEventOccurrenceAsync(int eventOccurrenceId) => ReadEventOccurrence(await this.SetsAsync("Events_GetEventOccurrence", eventOccurrenceId));

        /// <summary>Newest first; with <paramref name="afterEventOccurrenceId"/>, only later occurrences.</summary>
        public List<EventOccurences_Extended> Events_GetEventOccurrences(int? applicationId = null, int? numberOfRows = null, int? afterEventOccurrenceId = null)
            => this.Rows<EventOccurences_Extended>("Events_GetEventOccurrences", applicationId, numberOfRows, afterEventOccurrenceId);
        public Task<List<EventOccurences_Extended>> Events_GetEventOccurrencesAsync(int? applicationId = null, int? numberOfRows = null, int? afterEventOccurrenceId = null)
            => this.RowsAsync<EventOccurences_Extended>("Events_GetEventOccurrences", applicationId, numberOfRows, afterEventOccurrenceId);

        /// <summary>
        /// The Read calls follow the order in which the result sets come, occurrences first and
        /// details second. Swapping the two lines would bind each set to the wrong row type. Each
        /// set is made into a list before the next one is read.
        /// </summary>
        private static Outputs.Events_GetEventOccurrence ReadEventOccurrence(Privobex.Data.StrongDataReader sets) => new()
        {
            EventOccurences_Extended = sets.Read<EventOccurences_Extended>().ToList(),
            EventOccurenceDetails = sets.Read<EventOccurenceDetails>().ToList()
        };
    }
}
