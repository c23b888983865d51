using System;

using Garvatec.Analyst.Data;
using Garvatec.Data;

namespace Garvatec.Monitor.AddIn.Internal
{
    /// <summary>
    /// A read-only wrapper for a Session object.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Id: {Id} {Caption}")]
    internal class ReadOnlySession : ISession, IEquatable<ISession>, IComparable<ISession>
    {
        #region Private Fields

        private readonly Session m_WrappedSession;
        private ReadOnlySessionSummary m_Summary;
        private ReadOnlyThreadInfoCollection m_Threads;
        private ReadOnlyAssemblyInfoCollection m_Assemblies;
        private ReadOnlyLogMessageCollection m_Messages;
        private SessionAnalysis m_Analysis;
        /// <summary>
        /// Guards lazy creation of the summary, threads, analysis, assemblies and messages, so each
        /// is built once and then shared by all callers.
        /// </summary>
        private readonly object m_Lock = new object();

        #endregion Private Fields
        #region Constructors

        /// <summary>
        /// Private object constructor.  Always internal to the library, so we don't need parameter checks.
        /// </summary>
        internal ReadOnlySession(Session session)
        {
            m_WrappedSession = session;
        }

        #endregion Constructors
        #region Public Properties

        /// <summary>
        /// The GUID of this session.  This is a synthetic ID found in the first log page.
        /// </summary>
        public Guid Id
        {
            get { return m_WrappedSession.Id; }
        }

        /// <summary>
        /// The name of this session.  This should be the  name of the product that logged this session.
        /// </summary>
        public string Caption
        {
            get { return m_WrappedSession.Caption; }
        }

        /// <summary>
        /// The long name or product name for this session.
        /// </summary>
        public string Description
        {
            get { return m_WrappedSession.Description; }
        }

        /// <summary>
        /// Gets a value indicating whether this session has corrupt data or is known to be missing one or more messages.
        /// </summary>
        public bool HasCorruptData
        {
            get { return m_WrappedSession.HasCorruptData; }
        }

        /// <summary>
        /// Gets a value that identifies whether this session ended unexpectedly (Failed) or has not closed (Unclosed)
        /// </summary>  
        /// <remarks>This does not include sessions that ended with a warning or critical error.</remarks>
        public SessionStatus Status
        {
            get
            {
                // Numeric cast, so the wrapped status passes through by number unchanged.
                return (SessionStatus)m_WrappedSession.Status;
            }
        }

        /// <summary>
        /// Gets the most serious level of any message in this session.
        /// </summary>
        public LogMessageSeverity TopSeverity
        {
            get { return (LogMessageSeverity)m_WrappedSession.TopSeverity; }
        }

        /// <summary>
        /// Gets the number of log messages in this session.
        /// </summary>
        public int MessageCount
        {
            get { return m_WrappedSession.MessageCount; }
        }

        /// <summary>
        /// Gets the number of critical errors (LogMessageSeverity.Critical) in this session.
        /// </summary>
        public int CriticalCount
        {
            get { return m_WrappedSession.CriticalCount; }
        }

        /// <summary>
        /// Gets the number of error messages (LogMessageSeverity.Error) in this session.
        /// </summary>
        public int ErrorCount
        {
            get { return m_WrappedSession.ErrorCount; }
        }

        /// <summary>
        /// Gets the number of warning messages (LogMessageSeverity.Warning) in this session.
        /// </summary>
        public int WarningCount
        {
            get { return m_WrappedSession.WarningCount; }
        }

        /// <summary>
        /// Gets the summary information for this session.
        /// </summary>
        public ISessionSummary Summary
        {
            get
            {
                lock (m_Lock)
                {
                    // Built on first use and cached, so later calls return the same instance.
                    if (m_Summary == null)
                    {
                        m_Summary = new ReadOnlySessionSummary(this, m_WrappedSession.Summary);
                    }
                }
                return m_Summary;
            }
        }

        /// <summary>
        /// Gets information about threads that were active or stopped during this session.
        /// </summary>
        public IThreadInfoCollection Threads
        {
            get
            {
                lock (m_Lock)
                {
                    if (m_Threads == null)
                        m_Threads = ReadOnlyThreadInfoCollection.WrapObjects(this, m_WrappedSession.Threads);
                }

                return m_Threads;
            }
        }

        /// <summary>
        /// Gets analysis data stored in this session.
        /// </summary>
        public ISessionAnalysis Analysis
        {
            get
            {
                lock (m_Lock)
                {
                    if (m_Analysis == null)
                    {
                        m_Analysis = new SessionAnalysis(this);
                    }
                }

                return m_Analysis;
            }
        }

        /// <summary>
        /// Gets information about .NET assemblies (DLLs, EXEs) that were loaded during this session.
        /// </summary>
        public IAssemblyInfoCollection Assemblies
        {
            get
            {
                lock (m_Lock)
                {
                    if (m_Assemblies == null)
                        m_Assemblies = ReadOnlyAssemblyInfoCollection.WrapObjects(this, m_WrappedSession.Assemblies);
                }

                return m_Assemblies;
            }
        }

        /// <summary>
        /// Gets the log messages logged in this session.
        /// </summary>
        public ILogMessageCollection Messages
        {
            get
            {
                lock (m_Lock)
                {
                    // Every message and its exception chain is wrapped on first access only. Later
                    // calls reuse the same collection.
                    if (m_Messages == null)
                        m_Messages = ReadOnlyLogMessageCollection.WrapObjects(this, m_WrappedSession.Messages);
                }

                return m_Messages;
            }
        }

        /// <summary>
        /// Gets metric information stored in this session.
        /// </summary>
        public IMetricDefinitionCollection MetricDefinitions
        {
            get { return m_WrappedSession.MetricDefinitions; }
        }

        /// <summary>
        /// Explicit Equals implementation for IEquatable interface - used for relational operations
        /// </summary>
        public bool Equals(ISession other)
        {
            if (ReferenceEquals(other, null))
                return false;

            // Equality is by Id only.
            return this.Id.Equals(other.Id);
        }

        /// <summary>
        /// Explicit CompareTo implementation for IComparable interface - used for sorting
        /// </summary>
        public int CompareTo(ISession other)
        {
            // The same Id compares equal before any summary is read, which keeps CompareTo
            // consistent with Equals. other must not be null.
            if (Id == other.Id)
            {
                return 0;
            }

            int compare;

            // Reading Summary creates it on either session if it is not built yet. An earlier
            // start time sorts first.
            if (Summary.StartDateTime < other.Summary.StartDateTime)
            {
                compare = -1;
            }
            else if (Summary.StartDateTime > other.Summary.StartDateTime)
            {
                compare = 1;
            }
            else
            {
                // A tie on start time falls back to product, then application, then version, and
                // finally Id, so distinct sessions never compare equal. The string comparisons use
                // the invariant culture and are case-sensitive.
                compare = string.Compare(Summary.Product, other.Summary.Product, StringComparison.InvariantCulture);

                if (compare == 0)
                    compare = string.Compare(Summary.Application, other.Summary.Application, StringComparison.InvariantCulture);

                if (compare == 0)
                    compare = Summary.ApplicationVersion.CompareTo(other.Summary.ApplicationVersion);

                if (compare == 0)
                    compare = Id.CompareTo(other.Id);
            }

            return compare;
        }

        #endregion Public Properties
        #region Internal Properties

        /// <summary>
        /// The wrapped Session object
        /// </summary>
        internal Session WrappedObject
        {
            get { return m_WrappedSession; }
        }

        #endregion Internal Properties
    }
}
