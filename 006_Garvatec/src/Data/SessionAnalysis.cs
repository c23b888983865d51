using System.Collections.Generic;
using Garvatec.Analyst.Data;

namespace Garvatec.Data
{
    /// <summary>
    /// Contains the results of analysis performed on sessions
    /// </summary>
    public class SessionAnalysis : ISessionAnalysis
    {
        #region Constructors

        /// <summary>
        /// Creates a new analysis for the specified session.
        /// </summary>
        /// <param name="session"></param>
        public SessionAnalysis(ISession session)
        {
            m_Session = session;
        }
        #endregion

        #region Properties

        private ISession m_Session;
        /// <summary>
        /// Keyed by SessionLogEvent.GetHashCode, so two events with the same severity, category,
        /// class and caption share one entry even when other details differ.
        /// </summary>
        private readonly Dictionary<int, SessionLogEvent> m_LogEvents = new Dictionary<int, SessionLogEvent>();
        private ReadOnlyLogEventCollection m_ReadOnlyLogEvents;

        /// <summary>
        /// Indicates that this analysis represents a completely zeroed (initial) list of events and not an incremental
        /// change in an existing list. In other words, this might be a newly loaded session or it might be an update
        /// to an already loaded session.
        /// </summary>
        /// <remarks>This is set by the reader when reading incremental updates to inform the rest of the code in the
        /// system that any existing analysis for this session is now invalid and it has to wipe it out and start again.</remarks>
        public bool IsNewSession { get; set; }

        /// <summary>
        /// The summary information about the session being analyzed
        /// </summary>
        public ISession Session
        {
            get { return m_Session; }
        }

        /// <summary>
        /// Gets the log events detected in this session
        /// </summary>
        public Dictionary<int, SessionLogEvent> LogEvents
        {
            get { return m_LogEvents; }
        }

        ILogEventCollection ISessionAnalysis.LogEvents
        {
            get
            {
                // Built once and then reused; it wraps the live dictionary, so later merges are
                // meant to show through without rebuilding.
                if (m_ReadOnlyLogEvents == null)
                    m_ReadOnlyLogEvents = ReadOnlyLogEventCollection.WrapObjects(m_LogEvents);

                return m_ReadOnlyLogEvents;
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Merges an incremental change in a session result into this result without having to replace
        /// and reset this session every time.
        /// </summary>
        /// <param name="analysis"></param>
        public void MergeAnalysis(SessionAnalysis analysis)
        {
            // Keeps whichever session summary has seen more messages; on a tie the current one
            // stays.
            if (analysis.Session.MessageCount > m_Session.MessageCount)
            {
                    m_Session = analysis.Session;
            }

            // Each incoming event either folds its counts and times into the matching entry or is
            // added as-is, so a merged event object becomes shared with this analysis.
            foreach (SessionLogEvent sessionLogEvent in analysis.LogEvents.Values)
            {
                SessionLogEvent existingEvent;

                // The key is recomputed from the event, so it must equal the key the other
                // analysis stored it under.
                if (m_LogEvents.TryGetValue(sessionLogEvent.GetHashCode(), out existingEvent))
                {
                    // Merge throws if the hash codes differ, which cannot happen here because the
                    // lookup used the same hash.
                    existingEvent.Merge(sessionLogEvent);
                }
                else
                {
                    m_LogEvents.Add(sessionLogEvent.GetHashCode(), sessionLogEvent);
                }
            }
        }
        #endregion
    }
}
