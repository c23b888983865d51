using System;
using System.Diagnostics;
using Garvatec.Analyst.Data;
using Garvatec.Monitor.AddIn.Internal;

namespace Garvatec.Data
{
    /// <summary>
    /// An unique log event detected in the session
    /// </summary>
    [DebuggerDisplay("{Severity}: {Title}")]
    public class SessionLogEvent : IEquatable<SessionLogEvent>, ILogEvent
    {
        /// <summary>
        /// Snapshot of one message kept as the first occurrence; it copies only location, text and
        /// exception details and takes severity, category, class and caption from the owning event.
        /// </summary>
        private class SessionLogEventLogMessage : ILogMessage
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="SessionLogEventLogMessage"/> class.
            /// </summary>
            /// <param name="logEvent">The log event.</param>
            /// <param name="timeStamp">The time stamp.</param>
            /// <param name="methodName">Name of the method.</param>
            /// <param name="fileName">Name of the file.</param>
            /// <param name="lineNumber">The line number.</param>
            /// <param name="description">The description.</param>
            /// <param name="details">The details.</param>
            /// <param name="exceptionInfo">The exception info.</param>
            internal SessionLogEventLogMessage(SessionLogEvent logEvent, DateTimeOffset timeStamp, string methodName, string fileName, int? lineNumber, string description, string details, IExceptionInfo exceptionInfo)
            {
                m_LogEvent = logEvent;

                Timestamp = timeStamp;
                MethodName = methodName;
                FileName = fileName;
                HasMethodInfo = !string.IsNullOrEmpty(methodName);
                HasSourceLocation = lineNumber.HasValue;
                // Zero stands in when no line is known; HasSourceLocation is what tells a real
                // line zero apart.
                LineNumber = lineNumber.HasValue ? lineNumber.Value : 0;
                Exception = exceptionInfo;
                Description = description;
                Details = details;
            }
            #region Public properties

            private readonly SessionLogEvent m_LogEvent;

            /// <summary>
            /// The session this message occurred in.
            /// </summary>
            public ISession Session
            {
                // Resolved on each read, so the session follows whatever the owning analysis
                // reports at that moment.
                get { return m_LogEvent.SessionAnalysis.Session; }
            }

            /// <summary>
            /// This is not supported on this class, will always throw an exception.
            /// </summary>
            /// <exception cref="NotSupportedException"/>
            public Guid Id
            {
                // Identity, sequence and thread details are not copied from the source message, so
                // these members throw rather than report a value.
                get { throw new NotSupportedException(); }
            }

            /// <summary>
            /// This is not supported on this class, will always throw an exception.
            /// </summary>
            /// <exception cref="NotSupportedException"/>
            public long Sequence
            {
                get { throw new NotSupportedException(); }
            }

            /// <summary>
            /// The timestamp in the local time (used before zooming/filtering).
            /// </summary>
            public DateTimeOffset Timestamp { get; private set; }

            /// <summary>
            /// The severity of this message.
            /// </summary>
            public LogMessageSeverity Severity { get { return m_LogEvent.Severity; } }

            /// <summary>
            /// Indicates that this message originally entered the system via a LogSystem other than Garvatec.
            /// </summary>
            /// <remarks>
            /// This is not supported in a read-only session.
            /// </remarks>
            /// <exception cref="NotSupportedException"/>
            public string LogSystem
            {
                get { throw new NotSupportedException(); }
            }

            /// <summary>
            /// The category for this message.  May be an empty string.  Never null.
            /// </summary>
            public string CategoryName { get { return m_LogEvent.CategoryName; } }

            /// <summary>
            /// Indicates that the message was logged by a user manually, rather then by an automated log.
            /// </summary>
            /// <remarks>
            /// This is not supported in a read-only session.
            /// </remarks>
            /// <exception cref="NotSupportedException"/>
            public string UserName
            {
                get { throw new NotSupportedException(); }
            }

            /// <summary>
            /// The summary of the message, suitable for showing in listboxes.  May be an empty string.  Never null.
            /// </summary>
            public string Caption { get { return m_LogEvent.Caption; } }

            /// <summary>
            /// A longer description of the event, may be up to a paragraph of information.  May be an empty string.  Never null.
            /// </summary>
            public string Description { get; private set; }

            /// <summary>
            /// Long textual details about the event, might be the stack walk for a method entry or exit.  May be an empty string.  Never null.
            /// </summary>
            public string Details { get; private set; }

            /// <summary>
            /// The name of the method that created this message.  May be an empty string if the method name is unknown  Never null.
            /// </summary>
            public string MethodName { get; private set; }

            /// <summary>
            /// The name of the class that created this message.  May be an empty string.  Never null.
            /// </summary>
            public string ClassName { get { return m_LogEvent.ClassName; } }

            /// <summary>
            /// The name of the source file that created this message.  May be an empty string.  Never null.
            /// </summary>
            public string FileName { get; private set; }

            /// <summary>
            /// The line number that created this message.
            /// </summary>
            public int LineNumber { get; private set; }

            /// <summary>
            /// Indicates if this message represents an exception.  Exceptions are special because they are intendend to be
            /// shown in much more detail in the form of a window.
            /// </summary>
            public bool HasException { get { return (Exception != null); } }

            /// <summary>
            /// Provides additional information about exceptions generated by the application.
            /// </summary>
            public IExceptionInfo Exception { get; private set; }

            /// <summary>
            /// The ID of the thread in which this message was created.
            /// </summary>
            /// <remarks>This is not supported in a read-only session.</remarks>
            /// <exception cref="NotSupportedException"/>
            public int ThreadId
            {
                get { throw new NotSupportedException(); }
            }

            /// <summary>
            /// The name of the thread in which this message was created.
            /// </summary>
            /// <remarks>This is not supported in a read-only session.</remarks>
            /// <exception cref="NotSupportedException"/>
            public string ThreadName
            {
                get { throw new NotSupportedException(); }
            }

            /// <summary>
            /// The ID of the AppDomain in which this message was created.
            /// </summary>
            /// <remarks>This is not supported in a read-only session.</remarks>
            /// <exception cref="NotSupportedException"/>
            public int DomainId
            {
                get { throw new NotSupportedException(); }
            }

            /// <summary>
            /// The name of the AppDomain in which this message was created.
            /// </summary>
            /// <remarks>This is not supported in a read-only session.</remarks>
            /// <exception cref="NotSupportedException"/>
            public string DomainName
            {
                get { throw new NotSupportedException(); }
            }

            /// <summary>
            /// Indicates that the called thread was a background thread at the time this message was produced.
            /// </summary>
            /// <remarks>This is not supported in a read-only session.</remarks>
            /// <exception cref="NotSupportedException"/>
            public bool IsBackground
            {
                get { throw new NotSupportedException(); }
            }

            /// <summary>
            /// Indicates that the called thread was managed by the system thread pool at the time this message was produced.
            /// </summary>
            /// <remarks>This is not supported in a read-only session.</remarks>
            /// <exception cref="NotSupportedException"/>
            public bool IsThreadPoolThread
            {
                get { throw new NotSupportedException(); }
            }

            /// <summary>
            /// Indicates if thread information is available.
            /// </summary>
            public bool HasThreadInfo
            {
                // Always false so callers check this before touching the thread members, which
                // throw.
                get { return false; }
            }

            /// <summary>
            /// Indicates if method information is available.
            /// </summary>
            public bool HasMethodInfo { get; private set; }

            /// <summary>
            /// Indicates if the original source code location for this message is available.
            /// </summary>
            public bool HasSourceLocation { get; private set; }

            #endregion

            #region Unsupported interface methods
            /// <inheritdoc cref="IComparable{ILogMessage}.CompareTo"/>
            /// <exception cref="NotSupportedException"/>
            public int CompareTo(ILogMessage other)
            {
                // Comparison and equality throw as well, so these snapshots cannot be sorted or
                // placed in hashed collections that call Equals.
                throw new NotSupportedException();
            }

            /// <inheritdoc cref="IEquatable{ILogMessage}.Equals()"/>
            /// <exception cref="NotSupportedException"/>
            public bool Equals(ILogMessage other)
            {
                throw new NotSupportedException();
            }
            #endregion
        }

        #region Private Constants

        /// <summary>
        /// Define maximum length for a log event title. The value of this constant is 120.
        /// </summary>
        private const int MaxTitleLength = 120;
        #endregion

        #region Constructors

        /// <summary>
        /// Create a new occurance of a log event from its first message
        /// </summary>
        /// <param name="analysis">The analysis this session is part of</param>
        /// <param name="firstOccurrence">The log message that represents the first occurance of this unique log event in the session</param>
        public SessionLogEvent(ISessionAnalysis analysis, ILogMessage firstOccurrence)
        {
            // Caption, category and class are set to empty rather than null so the
            // case-insensitive Equals below never calls a method on null.
            m_Analysis = analysis;

            CategoryName = firstOccurrence.CategoryName ?? string.Empty;
            ClassName = firstOccurrence.ClassName ?? string.Empty;
            Severity = firstOccurrence.Severity;
            Caption = firstOccurrence.Caption ?? string.Empty;
            // Title is computed once from the first message and is not updated when an earlier
            // message later replaces the first occurrence.
            Title = CalculateTitle(firstOccurrence);

            // m_Occurrences starts at zero here; the first message counts only when it is also
            // passed to AddMessage.
            SetFirstOccurrence(firstOccurrence);

            // Computed after the null-to-empty step; CalculateHash skips null parts, and the XOR
            // with the hash of an empty string is not assumed to leave the value unchanged, so the
            // hash of the raw message may differ when a field is null.
            m_HashCode = CalculateHash(Severity, CategoryName, ClassName, Caption);
        }
        #endregion

        #region Private variables

        private readonly ISessionAnalysis m_Analysis;
        /// <summary>
        /// Fixed at construction because it is the dictionary key in SessionAnalysis; the fields it
        /// covers must not change afterwards.
        /// </summary>
        private readonly int m_HashCode;
        private int m_Occurrences;
        #endregion

        #region Properties

        /// <summary>
        /// The SessionAnalysis that generated this log event instance
        /// </summary>
        public ISessionAnalysis SessionAnalysis { get { return m_Analysis; } }

        /// <summary>
        /// The most severe log event in this session.
        /// </summary>
        public LogMessageSeverity Severity { get; private set; }

        /// <summary>
        /// The number of occurances of this log event in this session.
        /// </summary>
        public int Occurrences { get { return m_Occurrences; } }

        /// <summary>
        /// The name of the category that generated this log event.
        /// </summary>
        public string CategoryName { get; private set; }

        /// <summary>
        /// The name of the class that generated this log event.
        /// </summary>
        public string ClassName { get; private set; }

        /// <summary>
        /// The caption of the log event, less the generated caption of the class and method name (which has passed
        /// through Title)
        /// </summary>
        public string Caption { get; private set; }

        /// <summary>
        /// The actual summary title of the log event as pulled from the log message.
        /// </summary>
        public string Title { get; private set; }

        /// <summary>
        /// Indicates if the session is new
        /// </summary>
        public bool IsNew { get; set; }

        /// <summary>
        /// The session event for this session, if one exists.
        /// </summary>
        public SessionEvent SessionEvent { get; set; }

        /// <summary>
        /// Gets the first occurrence of this event in this session.
        /// </summary>
        public ILogMessage FirstOccurrence { get; private set; }

        /// <summary>
        /// Gets the last occurrence of this event in this session (which might be the first).
        /// </summary>
        public DateTimeOffset LastOccurrenceTimestamp { get; private set; }

        #endregion

        #region Public Methods

        /// <inheritdoc cref="object.GetHashCode" />
        public override int GetHashCode()
        {
            // Covers class name, which Equals does not compare, so equal events can still land in
            // different dictionary slots.
            return m_HashCode;
        }

        /// <inheritdoc cref="IEquatable{T}.Equals()"/>
        public bool Equals(SessionLogEvent other)
        {
            //Sure, 1.0 == 1 in .NET, but these are the semantic equals we want
            if (other == null)
            {
                return false;
            }

            // Severity must match exactly; category and caption match regardless of case, like the
            // lowercased hash.
            if (other.Severity != Severity)
            {
                return false;
            }

            if (!other.CategoryName.Equals(CategoryName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            
            if (!other.Caption.Equals(Caption, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }
        #endregion


        internal void Merge(SessionLogEvent logEvent)
        {
            // Guards the invariant that only events with the same key are combined.
            if (logEvent.GetHashCode() != GetHashCode())
            {
                throw new InvalidOperationException("Unable to merge the provided log event with the current log event because they have different hash codes");
            }

            // Counts add up, so merging the same incremental analysis twice counts its messages
            // twice.
            m_Occurrences += logEvent.Occurrences;

            // Keeps the later of the two last times; an equal time leaves the current value.
            if (logEvent.LastOccurrenceTimestamp > LastOccurrenceTimestamp)
            {
                LastOccurrenceTimestamp = logEvent.LastOccurrenceTimestamp;
            }

            // Only a strictly earlier first occurrence replaces the current one, so on a tie the
            // existing snapshot stays.
            if (FirstOccurrence.Timestamp > logEvent.FirstOccurrence.Timestamp)
                SetFirstOccurrence(logEvent.FirstOccurrence);

        }

        /// <summary>
        /// Adds the metrics from a log message to this event 
        /// </summary>
        /// <param name="message">The message to add</param>
        internal void AddMessage(ReadOnlyLogMessage message)
        {
            // Every call counts, with no check that the message belongs to this event or was
            // already added.
            m_Occurrences++;
            // LastOccurrenceTimestamp starts at its default value, so the first message added
            // always sets it unless its time is earlier than that.
            if (message.Timestamp > LastOccurrenceTimestamp)
            {
                LastOccurrenceTimestamp = message.Timestamp;
            }

            if (FirstOccurrence.Timestamp > message.Timestamp)
                SetFirstOccurrence(message);
        }

        /// <summary>
        /// Compute the hash for a given log message.  The hash is computed based on the severity, category, class and
        /// caption of the message.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static int CalculateHash(ILogMessage message)
        {
            return CalculateHash(message.Severity, message.CategoryName, message.ClassName, message.Caption);
        }

        /// <summary>
        /// Compute the hash for a given log message.  The hash is computed based on the severity, category, class and
        /// caption of the message.
        /// </summary>
        /// <param name="severity"></param>
        /// <param name="categoryName"></param>
        /// <param name="className"></param>
        /// <param name="caption"></param>
        /// <returns></returns>
        public static int CalculateHash(LogMessageSeverity severity, string categoryName, string className, string caption)
        {
            // XOR of the parts means swapping, for example, equal category and class values gives
            // the same hash; any part that is null is left out.
            int hashCode = severity.GetHashCode();

            if (categoryName != null)
                hashCode = hashCode ^ categoryName.ToLowerInvariant().GetHashCode();

            if (className != null)
                hashCode = hashCode ^ className.ToLowerInvariant().GetHashCode();

            if (caption != null)
                hashCode = hashCode ^ caption.ToLowerInvariant().GetHashCode();

            return hashCode;
        }

        private void SetFirstOccurrence(ILogMessage message)
        {
            // Copies the details into a new snapshot rather than keeping the message, so the
            // source message can be released.
            FirstOccurrence = new SessionLogEventLogMessage(this, message.Timestamp, message.MethodName,
                                message.FileName, message.LineNumber, message.Description, message.Details, message.Exception);
        }

        /// <summary>
        /// Parse the actual summary title from the log message as provided in the log message.
        /// </summary>
        /// <param name="firstOccurrence"></param>
        /// <returns></returns>
        private string CalculateTitle(ILogMessage firstOccurrence)
        {
            // Null caption counts as empty, and surrounding whitespace is removed before the
            // emptiness check so a caption of spaces falls back too.
            string title = (firstOccurrence.Caption ?? string.Empty).Trim();

            if (string.IsNullOrEmpty(title))
            {
                //Log messages always have captions, so this must be an old (1.7) log message

                //try to generate one from class name and method.
                if (firstOccurrence.HasMethodInfo)
                {
                    // Example: Warning in OrderService:Save for an empty caption with method info.
                    title = string.Format("{0} in {1}:{2}", firstOccurrence.Severity, firstOccurrence.ClassName, firstOccurrence.MethodName);
                }
                else if (firstOccurrence.HasException)
                {
                    //It`s a first chance exception, but lacking method info?!?!
                    title = string.Format("{0}: {1}", firstOccurrence.Exception.TypeName, firstOccurrence.Exception.Message);
                }
                else
                {
                    // Last fallback is the severity name alone, so the title is never empty from
                    // this branch.
                    title = string.Format("{0}", firstOccurrence.Severity);
                }
            }

            //strip off the first line of the message, if the caption was empty we may have stuff in the method or
            //exception we don't want as the first line.  If there's carriage returns or line feeds it's a multi-line
            //caption and those are "more details" and a longer message that sometimes exceeds UI capability.

            //Figure out where the earliest end of line is
            int firstCarriageReturn = title.IndexOf('\r');
            // Both markers are searched so a line ending of CR, LF or CRLF cuts at the first break
            // whichever comes first.
            int firstLineFeed = title.IndexOf('\n');
            // With no line break the whole title is kept.
            int firstEof = title.Length;

            if (firstCarriageReturn != -1)
                firstEof = firstCarriageReturn;

            if (firstLineFeed != -1)
                firstEof = Math.Min(firstEof, firstLineFeed);

            //Now strip it out after the first end of line character or from the beginning of the line feed in
            //case it was a crappy one with just line feeds.
            title = title.Substring(0, firstEof);

            //Now trim off whitespace
            title = title.Trim();

            //Chop it down to something reasonable that fits.
            //Order is important here.  Always trim white space first.
            //Don't trim while space leading because this can be embedded while space or be sequential on multibyte charactersets.
            if(title.Length > MaxTitleLength)
            {
                // Example: a 150-character title keeps its first 117 characters, trailing spaces
                // dropped, plus "..." for at most 120.
                const int maxSubstringLength = MaxTitleLength - 3;          // 120 - 3 '...'
                // TrimEnd after cutting stops the ellipsis following a space; the result can then
                // be shorter than 120.
                title = title.Substring(0, maxSubstringLength).TrimEnd();
                title += "...";
            }
            return title;
        }
    }
}
