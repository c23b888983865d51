using System;
using System.Collections.Generic;

using Garvatec.Analyst.Data;

namespace Garvatec.Monitor.AddIn.Internal
{
    /// <summary>
    /// Internal representation of an uber-summary of class specific messages
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{Caption}")]
    internal class ClassLogMessage : IEquatable<ClassLogMessage>, IClassLogMessage
    {
        #region Private Fields

        private readonly ISessionAnalysis m_Analysis;

        /// <summary>
        /// Grows only through AddMessage. The view returned by Messages wraps this same list, so
        /// messages added later still show through it.
        /// </summary>
        private readonly List<ILogMessage> m_Messages = new List<ILogMessage>();
        private ReadOnlyLogMessageCollection m_ReadOnlyMessages;

        /// <summary>
        /// Zero means the hash has not been computed yet. GetHashCode fills it in on demand.
        /// </summary>
        private volatile int m_HashCode;

        #endregion

        /// <summary>
        /// Internal object constructor.  Intended for use only by this library.
        /// </summary>
        public ClassLogMessage(ISessionAnalysis analysis, string className, LogMessageSeverity severity, string caption)
        {
            m_Analysis = analysis;
            // Null names and captions become string.Empty, so Equals and the hash can call string
            // members without null checks.
            ClassName = className ?? string.Empty;
            Severity = severity;
            Caption = caption ?? string.Empty;

            //calculate our hash code since these are all read-only
            CalculateHash();
        }

        #region Public Properties and Methods

        /// <summary>
        /// The common analysis generating this message from the log message list
        /// </summary>
        public ISessionAnalysis SessionAnalysis
        {
            get { return m_Analysis; }
        }

        /// <summary>
        /// The severity of the class message.
        /// </summary>
        public LogMessageSeverity Severity { get; private set; }

        /// <summary>
        /// A count of the messages encapsulated by this message, convenience method.
        /// </summary>
        public int MessageCount
        {
            get { return m_Messages.Count; }
        }

        /// <summary>
        /// The class name.  Never null but can be string.Empty.
        /// </summary>
        public string ClassName { get; private set; }

        /// <summary>
        /// A short, human readable caption describing the message.  Never null but can be string.Empty.
        /// </summary>
        public string Caption { get; private set; }

        /// <summary>
        /// The collection of log messages that were encapsulated as part of this message.  The collection is
        /// never null empty when returned from GroupClassMessages method of SessionSummary.
        /// </summary>
        public ILogMessageCollection Messages
        {
            get
            {
                if (m_ReadOnlyMessages == null)
                    m_ReadOnlyMessages = new ReadOnlyLogMessageCollection(m_Messages);

                return m_ReadOnlyMessages;
            }
        }

        /// <summary>
        /// Provide a readonly custom hash code
        /// </summary>
        public override int GetHashCode()
        {
            // A hash that really is zero is recomputed on every call. The result is the same each
            // time.
            if (m_HashCode == 0)
                CalculateHash();

            return m_HashCode;
        }

        /// <summary>
        /// Overload of Equals that specificially tests this class for equality
        /// </summary>
        public bool Equals(ClassLogMessage other)
        {
            // Identity is severity plus class name and caption, with names compared ignoring case.
            // The analysis and the collected messages play no part. Dictionary keys use this
            // overload through the default equality comparer.
            if (other == null)
                return false;

            if (other.Severity != Severity)
                return false;

            if (other.ClassName.Equals(ClassName, StringComparison.OrdinalIgnoreCase) == false)
                return false;

            if (other.Caption.Equals(Caption, StringComparison.OrdinalIgnoreCase) == false)
                return false;

            return true;
        }

        /// <summary>
        /// Implement interface member
        /// </summary>
        public bool Equals(IClassLogMessage other)
        {
            if (other == null)
                return false;

            if (other.Severity != Severity)
                return false;

            if (other.ClassName.Equals(ClassName, StringComparison.OrdinalIgnoreCase) == false)
                return false;

            if (other.Caption.Equals(Caption, StringComparison.OrdinalIgnoreCase) == false)
                return false;

            return true;
        }

        #endregion

        #region Internal Methods and Properties

        /// <summary>
        /// Add a message to this instance.  Messages should be added in session order so that the message representing
        /// the highest age can be the represenation of this set.
        /// </summary>
        internal void AddMessage(ReadOnlyLogMessage message)
        {
            // No ordering or duplicate check is made here, so the caller must keep session order.
            m_Messages.Add(message);
        }

        #endregion
        #region Private Methods and Properties

        private void CalculateHash()
        {
            // Names are lowered with the invariant culture so that names differing only in case
            // hash alike, as Equals treats them alike.
            int hashCode = Severity.GetHashCode();

            if (ClassName != null)
                hashCode ^= ClassName.ToLowerInvariant().GetHashCode();

            if (Caption != null)
                hashCode ^= Caption.ToLowerInvariant().GetHashCode();

            m_HashCode = hashCode;
        }

        #endregion
    }
}
