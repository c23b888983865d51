using System;

using Garvatec.Analyst.Data;

namespace Garvatec.Monitor.AddIn.Internal
{
    /// <summary>
    /// A read-only wrapper for an aggregate representation of a log message.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Id: {Id} {Caption}")]
    internal class ReadOnlyLogMessage : ILogMessage, IComparable<ILogMessage>, IEquatable<ILogMessage>
    {
        #region Constructors
        /// <summary>
        /// Private object constructor.  Always internal to the library, so we don't need parameter checks.
        /// </summary>
        internal ReadOnlyLogMessage(ReadOnlySession session, LogMessage message)
        {
            m_Session = session;
            m_Message = message;

            // The whole chain is built here. Only its outermost link is kept, because the rest is
            // reachable through InnerException.
            ReadOnlyExceptionInfo[] exceptionList = ConvertExceptionInfo(message);
            // An empty list leaves no exception, so HasException follows this field rather than
            // the wrapped message.
            m_Exception = exceptionList.Length > 0 ? exceptionList[0] : null;
        }
        #endregion Constructors

        #region Private Fields

        private readonly ReadOnlySession m_Session;
        private readonly LogMessage m_Message;
        private readonly IExceptionInfo m_Exception;

        #endregion Private Fields
        #region Public Properties

        /// <summary>
        /// Retrieves a reference to the Session that this Message belongs to.
        /// </summary>
        public ISession Session
        {
            get { return m_Session; }
        }

        /// <summary>
        /// The GUID of this log message.
        /// </summary>
        public Guid Id
        {
            get { return m_Message.Id; }
        }

        /// <summary>
        /// The session sequence of this log message
        /// </summary>
        public long Sequence
        {
            get { return m_Message.Sequence; }
        }

        /// <summary>
        /// The time at which this log message was logged.
        /// </summary>
        public DateTimeOffset Timestamp
        {
            get { return m_Message.TimeStamp; }
        }


        /// <summary>
        /// The System.Diagnostics.TraceEventType severity of this log message.
        /// </summary>
        public LogMessageSeverity Severity
        {
            // Numeric cast, so the stored severity passes through by number unchanged.
            get { return (LogMessageSeverity)m_Message.Severity; }
        }

        /// <summary>
        /// The log system under which this log message was written - log4net, Garvatec, etc.
        /// </summary>
        public string LogSystem
        {
            get { return m_Message.LogSystem; }
        }

        /// <summary>
        /// The category of the log message - defaults to Application
        /// </summary>
        public string CategoryName
        {
            get { return m_Message.CategoryName; }
        }

        /// <summary>
        /// The username in use when this log message was written.
        /// </summary>
        public string UserName
        {
            get { return m_Message.User; }
        }

        /// <summary>
        /// A short, human readable caption describing the message.
        /// </summary>
        public string Caption
        {
            get { return m_Message.Caption; }
        }

        /// <summary>
        /// A human readable description, still not longer than can reasonably be displayed on a single line.  This includes multiline expansions which could be long.
        /// </summary>
        public string Description
        {
            get { return m_Message.Description; }
        }

        /// <summary>
        /// A human readable description.  Typically use for easily portable content like XML.
        /// </summary>
        public string Details
        {
            get { return m_Message.Details; }
        }

        /// <summary>
        /// The name of the method that wrote the log message.
        /// </summary>
        public string MethodName
        {
            get { return m_Message.MethodName; }
        }

        /// <summary>
        /// The name of the class that wrote the log message, including namespace.
        /// </summary>
        public string ClassName
        {
            get { return m_Message.ClassName; }
        }

        /// <summary>
        /// The filename of the logging methods code at the time of compilation.
        /// </summary>
        public string FileName
        {
            get { return m_Message.FileName; }
        }

        /// <summary>
        /// The line number in FileName that the code was at the time of compilation.
        /// </summary>
        public int LineNumber
        {
            get { return m_Message.LineNumber; }
        }

        /// <summary>
        /// Whether the log message names the method it was written from.
        /// </summary>
        public bool HasMethodInfo
        {
            get { return !string.IsNullOrEmpty(m_Message.MethodName); }
        }

        /// <summary>
        /// Whether or not the log message has exception information.
        /// </summary>
        public bool HasException
        {
            get { return m_Exception != null; }
        }

        /// <summary>
        /// A description of the exception and those that contributed to its existance
        /// </summary>
        public IExceptionInfo Exception
        {
            get { return m_Exception; }
        }

        /// <summary>
        /// The system ID of the thread that wrote the log message.
        /// </summary>
        public int ThreadId
        {
            get { return m_Message.ThreadId; }
        }

        /// <summary>
        /// The name of the thread that wrote the log message.
        /// </summary>
        public string ThreadName
        {
            get { return m_Message.ThreadName; }
        }

        /// <summary>
        /// The numeric ID of the .NET AppDomain that wrote the log message.
        /// </summary>
        public int DomainId
        {
            // This and the next three properties read through ThreadInfo on every call. Nothing is
            // cached.
            get { return m_Message.ThreadInfo.DomainId; }
        }

        /// <summary>
        /// The name of the .NET AppDomain that wrote the log message.
        /// </summary>
        public string DomainName
        {
            get { return m_Message.ThreadInfo.DomainName; }
        }

        /// <summary>
        /// Whether or not the thread that wrote the log message is a background thread.
        /// </summary>
        public bool IsBackground
        {
            get { return m_Message.ThreadInfo.IsBackground; }
        }

        /// <summary>
        /// Whether or not the thread that wrote the log message is a thread-pool thread.
        /// </summary>
        public bool IsThreadPoolThread
        {
            get { return m_Message.ThreadInfo.IsThreadPoolThread; }
        }

        #endregion Public Properties
        #region Public Members

        /// <summary>
        /// Explicit Equals implementation
        /// </summary>
        public override bool Equals(object obj)
        {
            // Anything that is not an ILogMessage, including null, compares unequal.
            return Equals(obj as ILogMessage);
        }

        #region IEquatable<ILogMessage> Members

        /// <summary>
        /// Explicit Equals implementation for IEquatable interface - used for relational operations
        /// </summary>
        public bool Equals(ILogMessage other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }

            // Equality is by Id alone, matching GetHashCode.
            return this.Id.Equals(other.Id);
        }

        #endregion

        #region IComparable<ILogMessage> Members

        /// <summary>
        /// Explicit CompareTo implementation for IComparable interface - used for sorting
        /// </summary>
        public int CompareTo(ILogMessage other)
        {
            // Orders by time, then by session sequence for messages in the same tick, then by Id
            // so distinct messages never compare equal. other must not be null.
            int compareValue = Timestamp.CompareTo(other.Timestamp);
            if (compareValue == 0)
            {
                compareValue = Sequence.CompareTo(other.Sequence);
            }

            if (compareValue == 0)
            {
                compareValue = Id.CompareTo(other.Id);
            }

            return compareValue;
        }

        #endregion

        /// <summary>
        /// Provide a readonly identity hash code.  This is correct because this class is readonly and requires an Id.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        #endregion Public Members

        #region Private Members

        private static ReadOnlyExceptionInfo[] ConvertExceptionInfo(LogMessage message)
        {
            // A message without exceptions yields an empty array rather than null, so the
            // constructor can test Length.
            if (message.HasException == false)
                return new ReadOnlyExceptionInfo[0];

            // The built chain treats index 0 as the outermost exception and each later entry as
            // the inner exception of the one before.
            ExceptionInfo[] exceptionList = message.Exceptions;

            int count = exceptionList.Length;

            ReadOnlyExceptionInfo[] results = new ReadOnlyExceptionInfo[count];
            ReadOnlyExceptionInfo inner = null;

            //we process the list from the innermost exception because that one will be the inner reference several
            //times over.
            for (int scan = count - 1; scan >= 0; scan--)
            {
                // Walking backward lets each wrapper take the one just built as its inner
                // exception. For three entries A, B, C, C gets null, B gets C and A gets B, while
                // results holds A, B, C.
                inner = new ReadOnlyExceptionInfo(exceptionList[scan], inner);
                results[scan] = inner;
            }

            return results;
        }


        #endregion Private Members
    }
}
