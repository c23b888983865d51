using System;

namespace Garvatec.Data
{
    /// <summary>
    ///     An exception validating the process has a lock on the specified path
    /// </summary>
    internal class RepositoryLockException : GarvatecException
    {
        /// <summary>
        /// All three fields are set once in the constructor and only read afterwards. A null path
        /// or name is kept and prints as empty text in ToString.
        /// </summary>
        private readonly string m_IndexPath;
        private readonly string m_LockName;
        private readonly int m_TimeoutSeconds;

        /// <summary>
        ///     Create a new Exception object without specifying an inner exception
        /// </summary>
        /// <param name="indexPath">The index directory associated with this exception</param>
        /// <param name="lockName">The internal lock name that this exception relates to</param>
        /// <param name="timeoutSeconds">The amount of time (in seconds) that was waited before timing out</param>
        /// <param name="message">The exception message</param>
        public RepositoryLockException(string indexPath, string lockName, int timeoutSeconds, string message)
            : this(indexPath, lockName, timeoutSeconds, message, null)
        {
        }

        /// <summary>
        ///     Create a new Exception object specifying the inner exception
        /// </summary>
        /// <param name="indexPath">The index directory associated with this exception</param>
        /// <param name="lockName">The internal lock name that this exception relates to</param>
        /// <param name="timeoutSeconds">The amount of time (in seconds) that was waited before timing out</param>
        /// <param name="message">The exception message</param>
        /// <param name="innerException">The inner exception</param>
        public RepositoryLockException(string indexPath, string lockName, int timeoutSeconds, string message,
            Exception innerException)
            : base(message, innerException)
        {
            // These values are kept only for the properties and ToString. The base exception
            // receives just the message and the inner exception.
            m_IndexPath = indexPath;
            m_LockName = lockName;
            m_TimeoutSeconds = timeoutSeconds;
        }

        /// <summary>
        ///     The number of seconds this process attempted to acquire the lock, waiting for release from another
        ///     process, before failing with an exception
        /// </summary>
        public int TimeoutSeconds
        {
            get
            {
                return m_TimeoutSeconds;
            }
        }

        /// <summary>
        ///     The lock that was being accessed when the timeout was exceeded
        /// </summary>
        public string LockName
        {
            get
            {
                return m_LockName;
            }
        }

        /// <summary>
        ///     The path of the specific session archive index that was being accessed
        /// </summary>
        public string IndexPath
        {
            get
            {
                return m_IndexPath;
            }
        }

        /// <summary>
        ///     Returns a string representation of the <see cref="RepositoryLockException" />.
        /// </summary>
        /// <returns>A <see cref="String" /> describing the lock failure.</returns>
        public override string ToString()
        {
            // Built only from the three lock fields, so neither the message given to the
            // constructor nor the inner exception appears in this text. For example, lock name
            // "Index" and 30 give "Unable to acquire the Index lock in time after waiting 30
            // seconds."
            return
                string.Format(
                    "Unable to acquire the {0} lock in time after waiting {1} seconds.  Lock Path: '{2}'",
                    LockName, TimeoutSeconds, IndexPath);
        }
    }
}
