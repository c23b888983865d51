/*
 * Records the identity and state of the thread a log message was written on, captured by
 * ForCurrentThread.
 */
using System.Threading;

namespace Garvatec.Monitor
{
    /// <summary>
    /// The thread a log message was written on.
    /// </summary>
    public sealed class ThreadInfo
    {
        public int ThreadId { get; set; }
        public string ThreadName { get; set; }
        public int DomainId { get; set; }
        public string DomainName { get; set; }
        public bool IsBackground { get; set; }
        public bool IsThreadPoolThread { get; set; }

        /// <summary>
        /// Reads the calling thread and app domain, so it must run on the thread that writes the
        /// message; ThreadName is null for an unnamed thread.
        /// </summary>
        internal static ThreadInfo ForCurrentThread()
        {
            Thread thread = Thread.CurrentThread;
            return new ThreadInfo
            {
                ThreadId = thread.ManagedThreadId,
                ThreadName = thread.Name,
                DomainId = System.AppDomain.CurrentDomain.Id,
                DomainName = System.AppDomain.CurrentDomain.FriendlyName,
                IsBackground = thread.IsBackground,
                IsThreadPoolThread = thread.IsThreadPoolThread
            };
        }
    }
}
