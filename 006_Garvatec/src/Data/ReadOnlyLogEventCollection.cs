/*
 * Exposes a session analysis' log events, kept in a dictionary keyed by int, as a read-only count
 * and a sequence of ILogEvent. The dictionary is held by reference, so its owner's additions and
 * removals show through.
 */
using System.Collections;
using System.Collections.Generic;
using Garvatec.Analyst.Data;

namespace Garvatec.Data
{
    /// <summary>
    /// A read-only view of a session analysis' log events; it follows later changes of the events.
    /// </summary>
    public class ReadOnlyLogEventCollection : ILogEventCollection, IEnumerable<ILogEvent>
    {
        private readonly Dictionary<int, SessionLogEvent> m_LogEvents;

        private ReadOnlyLogEventCollection(Dictionary<int, SessionLogEvent> logEvents)
        {
            m_LogEvents = logEvents;
        }

        public int Count
        {
            get { return m_LogEvents.Count; }
        }

        public static ReadOnlyLogEventCollection WrapObjects(Dictionary<int, SessionLogEvent> logEvents)
        {
            return new ReadOnlyLogEventCollection(logEvents);
        }

        public IEnumerator<ILogEvent> GetEnumerator()
        {
            // Yields the values in the dictionary's own order and hides the keys; a change to the
            // dictionary during a walk makes the enumerator throw.
            foreach (SessionLogEvent logEvent in m_LogEvents.Values)
                yield return logEvent;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
