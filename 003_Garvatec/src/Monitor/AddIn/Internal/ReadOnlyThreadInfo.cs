// Turn off warnings about missing XML comments
#pragma warning disable 1591

namespace Garvatec.Monitor.AddIn.Internal
{
    /// <summary>
    /// A wrapper for our internal ThreadInfo class that converts all of the access to an IReadOnlyThreadInfo interface.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Id: {ThreadId} {ThreadName}")]
    internal class ReadOnlyThreadInfo : Garvatec.Analyst.Data.IThreadInfo
    {
        /// <summary>
        /// Returned as-is from Session, so every thread wrapped for one session reports that same
        /// session instance.
        /// </summary>
        private readonly ReadOnlySession m_Session;
        /// <summary>
        /// Each property reads through to this object at call time. Nothing is copied at
        /// construction.
        /// </summary>
        private readonly ThreadInfo m_WrappedThreadInfo;

        internal ReadOnlyThreadInfo(ReadOnlySession session, ThreadInfo thread)
        {
            m_Session = session;
            m_WrappedThreadInfo = thread;
        }

        /// <summary>
        /// The session this thread is part of.
        /// </summary>
        public Garvatec.Analyst.Data.ISession Session
        {
            get
            {
                return m_Session;
            }
        }

        /// <summary>
        /// The numeric id of the thread within the current process.  Not a unique ID across sessions!
        /// </summary>
        public int ThreadId
        {
            get
            {
                // Unique only within one process. Pair it with Session when comparing threads
                // across sessions.
                return m_WrappedThreadInfo.ThreadId;
            }
        }

        /// <summary>
        /// The name of the thread within the current process
        /// </summary>
        public string ThreadName
        {
            get
            {
                return m_WrappedThreadInfo.ThreadName;
            }
        }

        /// <summary>
        /// The ID of the application domain that hosted this thread.
        /// </summary>
        public int DomainId
        {
            get
            {
                return m_WrappedThreadInfo.DomainId;
            }
        }

        /// <summary>
        /// The name of the application domain that hosted this thread.
        /// </summary>
        public string DomainName
        {
            get
            {
                return m_WrappedThreadInfo.DomainName;
            }
        }

        /// <summary>
        /// Whether the thread is a background not critical thread within the process.
        /// </summary>
        public bool IsBackground
        {
            get
            {
                return m_WrappedThreadInfo.IsBackground;
            }
        }

        /// <summary>
        /// Identifies that a thread was taken from a thread pool (and may be reused many times) rather than created
        /// explicitly for a single purpose.
        /// </summary>
        public bool IsThreadPoolThread
        {
            get
            {
                return m_WrappedThreadInfo.IsThreadPoolThread;
            }
        }
    }
}
