using System;
using Garvatec.Analyst.Data;

namespace Garvatec.Data
{
    /// <summary>
    /// A local (to a single .glf file) event that identifies repository state and the user's wishes for the session
    /// </summary>
    public class SessionEvent
    {
        #region Constructors

        /// <summary>
        /// Create a new session event instance
        /// </summary>
        public SessionEvent(Guid id, LogMessageSeverity severity, bool isSuppressed, bool isNew, bool addedToReview, Guid? issueId)
        {
            // Only IssueId stays settable after construction; every other value is fixed here.
            Id = id;
            Severity = severity;
            IsNew = isNew;
            IsSuppressed = isSuppressed;
            AddedToReview = addedToReview;
            IssueId = issueId;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Unique identifier for the represented session
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// Indicates if the session is new
        /// </summary>
        public bool IsNew { get; private set; }

        /// <summary>
        /// Indicates if the session is suppressed by the user
        /// </summary>
        public bool IsSuppressed { get; private set; }

        /// <summary>
        /// The ID of the issue that's being worked
        /// </summary>
        public Guid? IssueId { get; set; }

        /// <summary>
        /// Indicates if the session has been added to review
        /// </summary>
        public bool AddedToReview { get; private set; }

        /// <summary>
        /// The most severe event in the session
        /// </summary>
        public LogMessageSeverity Severity { get; private set; }

        #endregion
    }
}
