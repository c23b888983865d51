using System;
using System.Diagnostics;
using System.Threading;

using Garvatec.Data;
using Garvatec.Monitor.AddIn;

namespace Garvatec.Monitor
{
    /// <summary>Responsible for managing the background session analysis for a repository.</summary>
    internal class SessionAnalysisEngine : IRepositoryAnalysisEngine
    {
        /// <summary>
        /// SessionAnalyzer logs under the same category string, so the engine and the analyzer
        /// share one log category.
        /// </summary>
        public const string LogCategory = "Garvatec.Repository.Analysis";
        /// <summary>
        /// A full GC and StringReference.Pack run only when the session's full data was loaded and
        /// it has more than this many messages. A session with exactly 100000 messages does not
        /// trigger it.
        /// </summary>
        private const int LargeSessionMessageCount = 100000;

        private readonly object m_Lock = new object(); //our thread synchronization lock pseudo-object
        private readonly Repository m_Repository;
        private readonly IRepositoryAnalysisDataProvider m_Index;
        private readonly RepositoryAddInManager m_AddInManager;

        private bool m_AllowBackgroundAnalysis;
        private Thread m_AnalysisThread;
        /// <summary>
        /// Starts true so the first EnsureAnalysisThreadRunning creates the thread. The worker's
        /// finally block sets it back to true when it exits, so a later call creates a fresh
        /// thread.
        /// </summary>
        private bool m_AnalysisThreadFailed = true;
        /// <summary>
        /// Volatile so State can read it without taking m_Lock. It is written only through
        /// OnAnalysisProgress.
        /// </summary>
        private volatile RepositoryAnalysisEngineState m_EngineState;
        /// <summary>
        /// Cleared at the top of each polling pass. If it is set after that point, the next idle
        /// wait is skipped or cut short.
        /// </summary>
        private bool m_ForceAnalysisCheck;
        private DateTimeOffset m_LastAnalysisCheck = DateTimeOffset.MinValue;
        /// <summary>
        /// Default of five minutes between polls while the queue is empty.
        /// </summary>
        private TimeSpan m_AnalysisBackgroundCheckInterval = new TimeSpan(0, 5, 0);

        /// <summary>
        /// Creates a new instance of the engine
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="addInManager"></param>
        public SessionAnalysisEngine(Repository repository, RepositoryAddInManager addInManager)
        {
            m_Repository = repository;
            m_Index = repository;
            m_AddInManager = addInManager;
            m_EngineState = RepositoryAnalysisEngineState.Stopped;
            m_Repository.AnalysisEngine = this;
        }

        public event RepositoryAnalysisProgressEventHandler AnalysisProgress;

        public void Start()
        {
            lock (m_Lock)
            {
                // Once background analysis is allowed, Start returns here. It does not create a
                // thread itself on repeat calls.
                if (m_AllowBackgroundAnalysis)
                {
                    //already running!
                    return;
                }

                m_AllowBackgroundAnalysis = true;

                EnsureAnalysisThreadRunning();
                // Wakes the worker if it is inside Monitor.Wait, so it re-tests its wait condition
                // right away.
                System.Threading.Monitor.PulseAll(m_Lock); //kick the analysis thread
            }
        }

        /// <summary>The interval between checks for analysis work on a background thread.</summary>
        public TimeSpan BackgroundCheckInterval
        {
            get
            {
                lock (m_Lock)
                {
                    System.Threading.Monitor.PulseAll(m_Lock);
                    return m_AnalysisBackgroundCheckInterval;
                }
            }

            set
            {
                lock (m_Lock)
                {
                    m_AnalysisBackgroundCheckInterval = value;

                    //in case we were already waiting we want to start a new wait cycle after this completes
                    System.Threading.Monitor.PulseAll(m_Lock);
                }
            }
        }

        /// <summary>
        /// Forces the analysis thread to check for work immediately.
        /// </summary>
        /// <remarks>The analysis thread MUST already be running for this to have any affect.</remarks>
        public void CheckForSessions()
        {
            lock (m_Lock)
            {
                // This does not pulse. An idle worker sees the flag when its current one-second
                // Wait times out, so it picks up work within about a second.
                m_ForceAnalysisCheck = true;
            }
        }

        /// <summary>
        /// Gets the state of the analysis engine at any given moment.
        /// </summary>
        /// <remarks>This is a best-effort snapshot and may not be truly up-to-date.</remarks>
        public RepositoryAnalysisEngineState State
        {
            get
            {
                return m_EngineState;
            }
        }

        /// <summary>
        /// Runs on the worker thread. The cached state is updated before subscribers run.
        /// Subscriber exceptions are logged and swallowed so they cannot end the analysis thread.
        /// </summary>
        protected virtual void OnAnalysisProgress(RepositoryAnalysisEngineState state, int sessionsRemaining)
        {
            m_EngineState = state; //cache this state for fast lookup elsewhere.
            // Copying the delegate to a local keeps an unsubscribe between the null check and the
            // call from causing a null invocation.
            RepositoryAnalysisProgressEventHandler theEvent = AnalysisProgress;
            if (theEvent != null)
            {
                try
                {
                    theEvent(this, new RepositoryAnalysisProgressEventArgs(state, sessionsRemaining));
                }
                catch (Exception ex)
                {
                    if (!Log.SilentMode)
                        Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Exception while Sending Analysis Progress Event", "While raising the analysis progress event to report the engine state {0} with {1} sessions remaining an exception was thrown.  Processing will continue.\r\nException ({2}):\r\n{3}", state, sessionsRemaining, ex.GetType().FullName, ex.Message);
                }
            }
        }

        private void EnsureAnalysisThreadRunning()
        {
            if (!Log.SilentMode)
                Log.Write(LogMessageSeverity.Verbose, LogCategory, "Enabling Background Session Analysis", "The background processing thread will be created in a moment and will start checking for work.");

            //See if we're already running and restart it if not.
            lock (m_Lock)
            {
                // A thread is created only when none is live. The flag is true initially and after
                // every worker exit.
                if (m_AnalysisThreadFailed)
                {
                    m_AnalysisThreadFailed = false;
                    //create our analysis thread
                    m_AnalysisThread = new Thread(AnalysisMain);
                    m_AnalysisThread.Name = "Garvatec Session Analysis";

                    // The apartment state can only be set before Start.
                    m_AnalysisThread.TrySetApartmentState(ApartmentState.MTA);
                    // As a background thread it does not keep the process alive at shutdown.
                    m_AnalysisThread.IsBackground = true;
                    m_AnalysisThread.Priority = ThreadPriority.BelowNormal;
                    m_AnalysisThread.Start();
                }
                // Pulses even when the thread already exists, so a sleeping worker checks for work
                // now.
                System.Threading.Monitor.PulseAll(m_Lock); //kick the thread to let it check for work
            }
        }

        private void AnalysisMain()
        {
            OnAnalysisProgress(RepositoryAnalysisEngineState.Sleeping, 0);

            int remaining = 0;
            try
            {
                try
                {
                    //calculate our Process Id once before we start
                    int processId = System.Diagnostics.Process.GetCurrentProcess().Id;

#region Requeue sessions that were running but we aborted
                    // Runs once per thread start, before the first dequeue, so entries left under
                    // this process id can be picked up again.
                    m_Index.RequeueSessionsForAnalysis(processId);
#endregion

                    //we remain running until we're told to stop.
                    while (m_AllowBackgroundAnalysis)
                    {
                        //setup our per-iteration locals
                        Guid? sessionId = null;
                        // These stay null when the dequeue finds nothing or throws. Either way the
                        // pass is treated as idle.
                        bool? sessionWaiting = null;
                        DateTime? sessionWaitingSince = null;

                        //record the current time and setup our check request.
                        lock (m_Lock)
                        {
                            // The flag is cleared before the dequeue. A CheckForSessions that
                            // arrives while a session is processed therefore survives and skips
                            // the next idle wait.
                            m_ForceAnalysisCheck = false;
                            m_LastAnalysisCheck = DateTimeOffset.Now;
                            System.Threading.Monitor.PulseAll(m_Lock); //let anybody waiting for us to start know we did
                        }

                        //while we don't have session work we stay idle and we try to get some work
                        try
                        {
                            if (!Log.SilentMode)
                                Log.Write(LogMessageSeverity.Verbose, LogCategory, "Checking for Background Analysis Request", null);

                            m_Index.DequeueSessionForAnalysis(processId, out remaining, out sessionId, out sessionWaiting, out sessionWaitingSince);
                        }
                        catch (Exception ex)
                        {
                            if (!Log.SilentMode)
                                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, "Failed to dequeue session for analysis", "While polling the database for sessions to analyze an exception was thrown.  We'll sleep and retry again.\r\n");
                        }

                        bool gcRequested = false;
                        if (sessionId.HasValue)
                        {
                            if (!Log.SilentMode)
                                Log.Write(LogMessageSeverity.Verbose, LogCategory, "Dequeued Background Analysis Request", "Session Id: {0}\r\nSession Waiting Since: {1}\r\nUser Blocked? {2}\r\nTotal Sessions Waiting:{2}\r\n", sessionId.Value, sessionWaiting.Value, sessionWaitingSince.Value, remaining);

                            // remaining is the waiting count reported by the dequeue.
                            OnAnalysisProgress(RepositoryAnalysisEngineState.Processing, remaining);

                            //perform the analysis...
                            gcRequested = PerformSessionAnalysis(sessionId.Value);

                            //and see if we should collect and compact
                            if (gcRequested)
                            {
                                // Collect, run finalizers, and collect again, so objects released
                                // by finalizers are gone before StringReference.Pack compacts the
                                // string table.
                                GC.Collect();
                                GC.WaitForPendingFinalizers();
                                //throw a second time to take care of the previous references.
                                GC.Collect();

                                //we can compact our string memory right now because we should have all the strings released from the
                                //session.  If we don't release these strings and collect again they will remain in memory wasting a
                                //lot of memory.
                                StringReference.Pack();
                            }
                        }
                        else
                        {
                            if (!Log.SilentMode)
                                Log.Write(LogMessageSeverity.Verbose, LogCategory, "No Background Analysis Requests Found.", "We'll wait a while and check again.");

                            OnAnalysisProgress(RepositoryAnalysisEngineState.Sleeping, remaining);
                        }

                        lock (m_Lock)
                        {
                            // With sessions still waiting there is no wait, and the next pass
                            // dequeues at once. For example, remaining = 3 loops straight back.
                            if (!m_ForceAnalysisCheck && remaining < 1)
                            {
                                //we aren't working on anything.
                                //See if we're stopping early or should wait the full amount.
                                //Even though we wait this long, we could actually trigger another processing pass before that timeout if 
                                //someone publishes a session... we'll pick up the pulsed event here and check for new sessions immediately.
                                DateTimeOffset checkExpiration = m_LastAnalysisCheck + m_AnalysisBackgroundCheckInterval;
                                while (!m_ForceAnalysisCheck && checkExpiration > DateTimeOffset.Now && m_AllowBackgroundAnalysis)
                                {
                                    //wait 1 second, see if our check expiration has passed.  this gives the thread a chance to shutdown promptly
                                    //if there's a sleep timer for the check.
                                    System.Threading.Monitor.Wait(m_Lock, 1000);
                                }
                            }

                            //In case we were set to wait for a given processing time and we're starting now over again
                            //someone waiting for the processor to complete something will see this and wake up.
                            System.Threading.Monitor.PulseAll(m_Lock);
                        }
                    }

                    if (!Log.SilentMode)
                        Log.Write(LogMessageSeverity.Information, LogCategory, "Background Analysis Thread Exiting Normally.", null);
                }
                catch (Exception ex)
                {
                    if (!Log.SilentMode)
                        Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, "Background Analysis Thread Failed", "The background session analysis thread is about to exit because of an exception ({0}): {1}", ex.GetType().FullName, ex.Message);
                }
            }
            finally
            {
                //if we get here our thread died and we're no longer running.
                OnAnalysisProgress(RepositoryAnalysisEngineState.Stopped, remaining);
                lock (m_Lock)
                {
                    //make a note that we've exited no matter what happened.
                    m_AnalysisThreadFailed = true;
                    // Cleared under the lock together with the flag, so
                    // EnsureAnalysisThreadRunning never sees a half-reset state.
                    m_AnalysisThread = null;
                    System.Threading.Monitor.PulseAll(m_Lock);
                }
            }
        }

        /// <returns>True if we recommend a GC collection and memory compaction because of a large analysis.</returns>
        /// <remarks>Only do a GC if we decide we are working on a large session that got pretty big.</remarks>
        private bool PerformSessionAnalysis(Guid sessionId)
        {
            bool gcRequested = false;
            try
            {
                Session uploadedSession = m_Repository.GetSession(sessionId);

                //And do the analysis
                SessionAnalyzer analysis = new SessionAnalyzer(m_Index, m_AddInManager, uploadedSession);
                analysis.Process();

                try
                {
                    // The queue entry is removed only after Process returns. If the removal fails,
                    // it is logged and the GC decision still goes ahead.
                    m_Index.RemoveSessionAnalysisQueue(sessionId); //no longer need to analyze this.
                }
                catch (Exception ex)
                {
                    if (!Log.SilentMode)
                        Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Unable to remove session from session analysis queue", "While attempting to remove the session analysis queue record for the completed session analysis, an exception occurred.\r\nException ({0}):\r\n{1}", ex.GetType().FullName, ex.Message);
                }

                // Sessions analyzed without loading their full data never request a GC, whatever
                // their message count.
                if (analysis.FullDataLoaded)
                {
                    //if that was a large session let the garbage collector know it's now safe to reclaim the memory.
                    if (analysis.Session.MessageCount > LargeSessionMessageCount)
                    {
                        if (!Log.SilentMode)
                            Log.Write(LogMessageSeverity.Information, LogCategory, "GC Requested: Analyzed Session considered a large session and was loaded", "Id: {0}\r\nMessage Count: {1}", analysis.SessionId, analysis.Session.MessageCount);

                        gcRequested = true;
                    }
                }
            }
            catch (Exception ex)
            {
                //exception caught, that's a problem with this session, but not horrible.
                if (!Log.SilentMode)
                    Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, "Unable to complete session analysis", "There was an error while performing session analysis, so no analysis was recorded.\r\nException ({0}):\r\n{1}", ex.GetType().FullName, ex.Message);
                
                //remove the record - we don't want to waste a bunch of time repeating this attempt every time on every database.
                try
                {
                    if (!Log.SilentMode)
                        Log.Write(LogMessageSeverity.Warning, LogCategory, "Dequeueing failed background analysis", "Even though the analysis was not successful, it will be dequeued to allow other analysis to be attempted.");

                    // Failed sessions are dequeued as well, so one bad session is not retried on
                    // every poll.
                    m_Index.RemoveSessionAnalysisQueue(sessionId); //no longer need to analyze this.
                }
                catch (Exception ex2)
                {
                    if (!Log.SilentMode)
                        Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex2, LogCategory, "Unable to remove session from session analysis queue", "While attempting to remove the session analysis queue record for the completed session analysis, an exception occurred.\r\nException ({0}): {1}", ex2.GetType().FullName, ex2.Message);
                }

                // A repair is attempted only for GarvatecDatabaseException. Any exception the
                // repair throws is logged and swallowed.
                if (ex is GarvatecDatabaseException)
                {
                    if (!Log.SilentMode)
                        Log.Write(LogMessageSeverity.Information, LogCategory, "Running partial session cleanup on repository", "Because we detected a database error while attempting to do a session analysis we're going to run a partial session cleanup, which will resolve the problem most times.");

                    //database exceptions can be caused by corrupt database situations that the database will attempt to correct itself
                    //a few times  a day - we can shorten that process by executing one of these repairs every time we hit it.
                    try
                    {
                        m_Repository.Repair();
                    }
                    catch (Exception ex3)
                    {
                        if (!Log.SilentMode)
                            Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex3, LogCategory, "Unable to remove session from session analysis queue", "While attempting to remove the session analysis queue record for the completed session analysis, an exception occurred.\r\nException ({0}): {1}", ex3.GetType().FullName, ex3.Message);
                    }
                }
            }
            // Exceptions never escape this method. Any failure returns false.
            return gcRequested;
        }

    }
}
