using System;
using Garvatec.Analyst.Data;

namespace Garvatec.Data
{
    /// <summary>
    /// Arguments for events that are triggered by sessions being included or excluded from the collection being filtered
    /// </summary>
    public class SessionSummaryEventArgs : EventArgs
    {
        /// <summary>
        /// Create an instance for the provided SessionSummary
        /// </summary>
        public SessionSummaryEventArgs(ISessionSummary summary)
        {
            // Summary is not checked, so it may be null.
            Summary = summary;
        }

        /// <summary>
        /// The SessionSummary
        /// </summary>
        public ISessionSummary Summary { get; private set; }
    }
}
