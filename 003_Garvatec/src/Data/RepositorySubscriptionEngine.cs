using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

using Garvatec.Monitor;
using Garvatec.Server.Client;
using Garvatec.Server.Data;

namespace Garvatec.Data
{
    /// <summary>
    /// Downloads repository changes from Loupe Server, stores the information in local repositories.
    /// </summary>
    internal class RepositorySubscriptionEngine
    {
        public const string LogCategory = "Garvatec.Repository.Subscribe";

        private const string SubscriptionFolder = "Subscription";
        private const string SessionDataQueueFileName = "pending_session_data.xml";

        private const string MultiprocessLockName = "repository_sync";
        private const string BackgroundMultiprocessLockName = "repository_background";

        private readonly Object m_Lock = new Object();

        private readonly Repository m_DestinationRepository;
        private readonly RepositorySubscription m_Subscription;
        private readonly RepositorySubscriptionState m_SubscriptionState;

        private readonly String m_SubscriptionPath;

        private readonly String m_SessionDataQueueFileNamePath;

        private readonly Object m_SubscriptionThreadLock = new Object(); //!< Used to access any member that pertains to thread control
        private Thread m_SubscriptionThread;
        private Boolean m_SubscriptionThreadFailed = true;
        private Boolean m_SubscriptionUpdated;
        private Boolean m_ForceSubscriptionCheck;
        private DateTimeOffset m_LastSubscriptionCheck = DateTimeOffset.MinValue;
        private TimeSpan m_SubscriptionBackgroundCheckInterval = new TimeSpan(0, 0, 30);
        private readonly TimeSpan m_MultiprocessLockCheckInterval = new TimeSpan(0, 0, 30);
        private readonly TimeSpan m_HubConfigurationRecheckInterval = new TimeSpan(0, 15, 0);
        private readonly Queue<Guid> m_SessionDataQueue = new Queue<Guid>(16);
        private Int64 m_SessionDataQueueSessionVersion;
        private volatile Boolean m_ApplicationExiting = false;
        private volatile Boolean m_UsingBatchMode;

        private volatile ChannelConnectionState m_ConnectionState;
        private volatile SubscriptionDataState m_DataState;
        private DateTimeOffset? m_ExpirationDt;
        private LiveSessionsClient m_LiveClient;

        //Raise events...

        public event EventHandler SubscriptionChanged;
        public event SubscriptionDataStateChangedEventHandler StateChanged;
        public event EventHandler NewSessionsAvailable;
        public event NewSessionsEventHandler NewSessionsRetrieved;
        public event EventHandler LiveClientChanged;

        /// <summary>
        /// Base constructor.
        /// </summary>
        internal RepositorySubscriptionEngine(Repository destination, String repositoryPath)
        {
            if (destination == null)
                throw new ArgumentNullException("destination");
            if (String.IsNullOrEmpty(repositoryPath))
                throw new ArgumentNullException("repositoryPath");

            m_DestinationRepository = destination;
            m_SubscriptionPath = Path.Combine(repositoryPath, SubscriptionFolder);
            m_SessionDataQueueFileNamePath = Path.Combine(m_SubscriptionPath, SessionDataQueueFileName);

            // GetSubscription reads m_DestinationRepository and m_SubscriptionPath, so it must
            // come after both are assigned.
            m_Subscription = GetSubscription();
            m_SubscriptionState = m_Subscription.GetState();

            //We want to track when the application is exiting
            Application.ApplicationExit += Application_ApplicationExit;

            //pay attention to if this is an unloading domain - generally indicates Visual Studio restart
            AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
        }

        /// <summary>
        /// Method to handle if the current application domain is unloaded which is normally an indicator that the 
        /// Visual Studio process is unloading the design-time domain (because it's exiting).  This lets us get rid of
        /// potential threads that could cause hangs or exceptions on app exit.
        /// </summary>
        private void CurrentDomain_DomainUnload(object sender, EventArgs e1)
        {
            //stop the background subscription thread so we don't cause trouble as things are tearing down
            m_ApplicationExiting = true;

            //detach events
            Application.ApplicationExit -= Application_ApplicationExit;
            // Both handlers detach both events, so whichever fires first leaves nothing attached.
            // Removing a handler that is not attached is a no-op.
            AppDomain.CurrentDomain.DomainUnload -= CurrentDomain_DomainUnload;
        }

        /// <summary>
        /// Method to handle if the main form of the current application is closing which is normally an indicator that 
        /// the Visual Studio process is unloading the design-time domain (because it's exiting).  This lets us get 
        /// rid of potential threads that could cause hangs or exceptions on app exit.
        /// </summary>
        private void Application_ApplicationExit(object sender, EventArgs e1)
        {
            //stop the background subscription thread so we don't cause trouble as things are tearing down
            m_ApplicationExiting = true;

            //detach events
            Application.ApplicationExit -= Application_ApplicationExit;
            AppDomain.CurrentDomain.DomainUnload -= CurrentDomain_DomainUnload;
        }

        /// <summary>
        /// The minimum interval the background thread will check the subscription for updates.  Lower values
        /// increase availability of new data, but may put a load on servers and clients.
        /// </summary>
        public TimeSpan BackgroundCheckInterval
        {
            get
            {
                lock (m_SubscriptionThreadLock)
                {
                    return m_SubscriptionBackgroundCheckInterval;
                }
            }
            set
            {
                lock (m_SubscriptionThreadLock)
                {
                    m_SubscriptionBackgroundCheckInterval = new TimeSpan(value.Ticks);
                }
            }
        }

        /// <summary>
        /// Starts the background thread that is monitoring, uploading, and downloading.
        /// </summary>
        public void Start()
        {
            lock (m_SubscriptionThreadLock)
            {
                // The flag starts true, so the first Start creates the thread, and later calls
                // only create a thread after the previous one has exited.
                if (m_SubscriptionThreadFailed)
                {
                    //If it died, start it back up...
                    CreateSubscriptionThread();
                }

                // A pulse alone does not end the background thread's sleep. It only makes it
                // re-test its wake conditions.
                System.Threading.Monitor.PulseAll(m_SubscriptionThreadLock); //signal the thread to wake up and proceed

            }
        }

        /// <summary>
        /// Forces an immediate retrieval of session data, after waking the subscription thread.
        /// </summary>
        /// <remarks>This routine is useful to tell the subscription to check for new session data on demand.</remarks>
        public void RetrieveSessionData()
        {
            lock (m_SubscriptionThreadLock)
            {
                // The force flag is what actually ends the sleep. Start is called under the lock
                // this method already holds, which Monitor permits because it is reentrant.
                m_ForceSubscriptionCheck = true; //Tell the subscription thread to stop waiting and do its thing
                Start(); // make sure it's started

                System.Threading.Monitor.PulseAll(m_SubscriptionThreadLock); //signal the thread to wake up and proceed
            }
        }

        /// <summary>
        /// Checks for and processes any updated session summaries immediately.
        /// </summary>
        public void UpdateSessionSummaries()
        {
            // This runs on the caller's thread and may run alongside the background thread. The
            // merge section inside takes the repository lock, and all exceptions are logged rather
            // than thrown.
            using (HubConnection connection = m_Subscription.CreateConnection())
            {
                ProcessSessionHeaderUpdates(connection);
            }
        }

        /// <summary>
        /// Retrieves the server repository submission metrics.
        /// </summary>
        public RepositorySubmissionMetricsXml RetrieveSubmissionMetrics()
        {
            RepositorySubmissionMetricsXml metrics = null;
            // This uses its own connection, separate from the background thread's, and is disposed
            // on return. Request exceptions reach the caller.
            using (HubConnection connection = m_Subscription.CreateConnection())
            {
                SubmissionMetricsGetRequest request = new SubmissionMetricsGetRequest();

                connection.ExecuteRequest(request, 1);

                metrics = request.SubmissionMetrics;
            }

            return metrics;
        }

        /// <summary>
        /// The most recent reported connection state of the subscription to the server.
        /// </summary>
        /// <remarks>
        /// This isn't necessarily indicative (or even in sync with) the ability of the subscription to retrieve data.
        /// If it is not connected, there was an indication from the server that it wouldn't answer requests.
        /// 
        /// You can only manage a connection state by using <see cref="RetrieveSessionData"/> and other class methods
        /// that indicate they will open or close a connection.
        /// </remarks>
        public ChannelConnectionState ConnectionState { get { return m_ConnectionState; } }

        /// <summary>
        /// The most recent reported data state of the subscription.
        /// </summary>
        public SubscriptionDataState DataState { get { return m_DataState; } }

        /// <summary>
        /// The date on which the subscription will expire.  Will be null if we don't know, or if it is a
        /// perpetual subscription.
        /// </summary>
        public DateTimeOffset? ExpirationDt { get { return m_ExpirationDt; } }

        /// <summary>
        /// True if this repository has a configured subscription; otherwise false.
        /// </summary>
        public Boolean HasSubscription { get { return m_Subscription.Exists; } }

        public RepositorySubscription GetSubscription()
        {
            return new RepositorySubscription(m_DestinationRepository.Id, m_SubscriptionPath);
        }

        public void RefreshSubscription()
        {
            lock (m_SubscriptionThreadLock)
            {
                m_Subscription.Refresh();
                // Setting the flag ends the inner processing loop, which then deletes the stored
                // queue and resets the subscription state. The event is raised after the lock is
                // released.
                m_SubscriptionUpdated = true;
            }

            //raise an event indicating that our subscription has been updated
            OnSubscriptionChanged();
        }

        /// <summary>
        /// The current live sessions client (if any).
        /// </summary>
        /// <remarks>
        /// When not null, the subscription has established connectivity for real time sessions viewing.
        /// </remarks>
        public LiveSessionsClient LiveClient 
        { 
            get 
            { 
                lock (m_Lock) 
                { 
                    return m_LiveClient; 
                }
            } 
        }

        /// <summary>
        /// Raise the <see cref="LiveClientChanged"/> event.
        /// </summary>
        protected virtual void OnLiveClientChanged()
        {
            // The handler is copied to a local so an unsubscribe on another thread between the
            // null test and the call cannot leave a null delegate. Handler exceptions are logged,
            // not rethrown, so a failing subscriber cannot stop the background thread. The other
            // raise methods follow the same pattern.
            EventHandler toRaise = LiveClientChanged;

            if (toRaise != null)
            {
                try
                {
                    toRaise(this, new EventArgs());
                }
                catch (Exception ex)
                {
                    //Do not choke exceptions - continue processing
                    Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Exception while Sending Repository Subscription Live Client Changed Event", "While raising the subscription changed event an exception was thrown.  Processing will continue.\r\nException ({0}):\r\n{1}", ex.GetType().FullName, ex.Message);
                }
            }
        }

        /// <summary>
        /// Raise the <see cref="SubscriptionChanged"/> event.
        /// </summary>
        protected virtual void OnSubscriptionChanged()
        {
            EventHandler toRaise = SubscriptionChanged;

            if (toRaise != null)
            {
                try
                {
                    toRaise(this, new EventArgs());
                }
                catch (Exception ex)
                {
                    //Do not choke exceptions - continue processing
                    Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Exception while Sending Repository Subscription changed Event", "While raising the subscription changed event an exception was thrown.  Processing will continue.\r\nException ({0}):\r\n{1}", ex.GetType().FullName, ex.Message);
                }
            }
        }

        /// <summary>
        /// Raise the <see cref="StateChanged"/> event.
        /// </summary>
        /// <param name="dataState">The data state of the subscription</param>
        /// <param name="connectionState">The connection state of the subscription</param>
        /// <param name="expirationDt">The date if any that the subscription will expire</param>
        protected virtual void OnStateChanged(SubscriptionDataState dataState, ChannelConnectionState connectionState, DateTimeOffset? expirationDt)
        {
            SubscriptionDataStateChangedEventHandler toRaise = StateChanged;

            if (toRaise != null)
            {
                try
                {
                    toRaise(this, new RepositorySubscriptionStateChangedEventArgs(dataState, connectionState, expirationDt));
                }
                catch (Exception ex)
                {
                    //Do not choke exceptions - continue processing
                    Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Exception while Sending Repository Subscription State Changed Event", "While raising the state changed event to report the data state {0} and connection state {1} an exception was thrown.  Processing will continue.\r\nException ({2}):\r\n{3}", dataState, connectionState, ex.GetType().FullName, ex.Message);
                }
            }
        }

        /// <summary>
        /// Raise the <see cref="NewSessionsAvailable"/> event.
        /// </summary>
        protected virtual void OnNewSessionsAvailable()
        {
            EventHandler toRaise = NewSessionsAvailable;

            if (toRaise != null)
            {
                try
                {
                    toRaise(this, new EventArgs());
                }
                catch (Exception ex)
                {
                    //Do not choke exceptions - continue processing
                    Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Exception while sending Repository Subscription New Sessions Available Event", "While raising the new sessions available event to report that there are new sessions available an exception was thrown.  Processing will continue.\r\nException ({0}):\r\n{1}", ex.GetType().FullName, ex.Message);
                }
            }
        }

        /// <summary>
        /// Raise the <see cref="NewSessionsRetrieved"/> event.
        /// </summary>
        /// <param name="newSessions">The total number of new sessions</param>
        /// <param name="warningSessions">The number of new sessions with warning severity details in them.</param>
        /// <param name="errorSessions">The number of new sessions with error severity details in them.</param>
        /// <param name="criticalSessions">The number of new sessions with critical severity details in them or that are marked as crashed.</param>
        /// <param name="maxSeverity">The maximum severity detail seen in any session.</param>
        protected virtual void OnNewSessionsRetrieved(Int32 newSessions, Int32 warningSessions, Int32 errorSessions, Int32 criticalSessions, LogMessageSeverity maxSeverity)
        {
            NewSessionsEventHandler toRaise = NewSessionsRetrieved;

            if (toRaise != null)
            {
                try
                {
                    toRaise(this, new NewSessionsEventArgs(newSessions, warningSessions, errorSessions, criticalSessions, maxSeverity));
                }
                catch (Exception ex)
                {
                    //Do not choke exceptions - continue processing
                    Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Exception while sending Repository Subscription New Sessions Retrieved Event", "While raising the new sessions retrieved event to report that there are {0} new sessions retrieved with a maximum severity of {1} an exception was thrown.  Processing will continue.\r\nException ({2}):\r\n{3}", newSessions, maxSeverity, ex.GetType().FullName, ex.Message);
                }
            }
        }

        /// <summary>
        /// Creates the upload and download threads.
        /// </summary>
        private void CreateSubscriptionThread()
        {
            // Returning here leaves m_SubscriptionThreadFailed true, so every later Start tries
            // again and logs this warning again.
            if (m_DestinationRepository.PathType != PathType.Repository)
            {
                // nothing to do
                Log.Write(LogMessageSeverity.Warning, LogCategory, "Unable to associate a subscription with the provided repository", "The background subscription thread was asked to start however the current repository is not a user repository.  The request will be ignored.");
                return;
            }

            lock (m_SubscriptionThreadLock)
            {
                // The flag is cleared before the thread starts and under the lock, so a second
                // Start cannot create a second thread.
                m_SubscriptionThreadFailed = false;
                m_SubscriptionThread = new Thread(SubscriptionMain);
                m_SubscriptionThread.Name = "Garvatec Repository Synchronization";
                m_SubscriptionThread.TrySetApartmentState(ApartmentState.MTA);
                // As a background thread it does not keep the process alive at exit.
                m_SubscriptionThread.IsBackground = true;
                m_SubscriptionThread.Priority = ThreadPriority.BelowNormal;

                //start the thread
                m_SubscriptionThread.Start();

                System.Threading.Monitor.PulseAll(m_SubscriptionThreadLock); //signal the thread to wake up and proceed
            }
        }

        /// <summary>
        /// Retrieve the server repository sessions version.
        /// </summary>
        /// <param name="connection">The connection to use</param>
        /// <param name="inError">An indicator of whether there was a problem obtaining the version</param>
        /// <returns>The server sessions version in the Hub or 0L</returns>
        private Int64 GetServerSessionsVersion(HubConnection connection, out Boolean inError)
        {
            inError = false;

            try
            {
                SessionsVersionGetRequest request = new SessionsVersionGetRequest();

                connection.ExecuteRequest(request, 1);

                SetLastContactDt();

                return request.SessionsVersion;
            }
            catch (Exception ex)
            {
                //Do not choke exceptions - continue processing
                Log.Write(LogMessageSeverity.Information, LogWriteMode.Queued, ex, LogCategory, "Unable to retrieve server repository sessions version", "While attempting to retrieve the server repository sessions version an exception was thrown.  The server will be assumed unreachable and not updated.\r\nException:\r\n{0}", ex.Message);
                inError = true;
            }

            return 0;
        }

        private void MergeSessionXml(SessionXml sessionSummary)
        {
            //nothing to do, at this time we don't actually store the summaries we get from the server
        }

        /// <summary>
        /// Merge the specified session data itno the destination repository.
        /// </summary>
        /// <param name="sessionId">The session id to retrieve and merge.</param>
        /// <param name="connection">The repository clone hub to retrieve session data from.</param>
        private void MergeSessionData(Guid sessionId, HubConnection connection)
        {
            Log.Write(LogMessageSeverity.Verbose, LogCategory, "Retrieving session detail from the server to merge into the repository", "Calling the server to retrieve the detail stream for session with id {0}.", sessionId);

            try
            {
                SessionDownloadRequest request = new SessionDownloadRequest(m_DestinationRepository.Id, sessionId);

                using (request)
                {
                    connection.ExecuteRequest(request, -1);

                    // If the request is not complete, nothing is added and no exception is raised,
                    // so the caller dequeues the session as handled.
                    if (request.IsComplete)
                    {
                        //OK, things went well, now copy this data over to the destination repository...
                        try
                        {
                            using (Stream dataStream = request.GetSessionStream())
                            {
                                m_DestinationRepository.AddSession(dataStream);
                            }
                        }
                        catch (Exception ex)
                        {
                            //Do not choke exceptions - if the session copies can't be copied this may never unstick on its own
                            // we'll simply lose this session.  Most likely this is a problem in the ClientRepository and a fix/update for the Agent itself will be
                            // needed.
                            Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, "Unable to merge session detail from server into the repository", "While attempting to merge the session detail that was retrieved into the repository an exception was thrown.  We will assume the data is somehow permanently bad and not try it again.\r\nSession Id:{0}\r\nException:\r\n{1}", sessionId, ex.Message);
                        }
                    }
                }
            }
            catch (WebChannelFileNotFoundException ex)
            {
                // Not-found is swallowed, so the caller dequeues this session and moves on to the
                // rest of the queue.
                Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Server reports that there is no data available for the requested session", "While attempting to retrieve the server session data the server reported that the session was not found.  We will assume the session data will never be available and dequeue the request.\r\nSession Id: {0}\r\nUrl: {1}\r\nException:\r\n{2}", sessionId, ex.ResponseUri, ex.InnerException);
                //NOTE: Not throwing - there is no value in trying this file over and over yet we don't want to lose the other updates
            }
            catch (Exception ex)
            {
                //Do not choke exceptions - continue processing
                Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Unable to retrieve session data from the server", "While attempting to retrieve the server session data an exception was thrown.  The server will be assumed unreachable and not updated.\r\nException:\r\n{0}", ex.Message);
                // Rethrowing stops ProcessSessionDataQueue with this session still at the head of
                // the queue.
                throw; //we need to know about this error and pause just like we do if the session IDs won't sync...
            }
        }

        /// <summary>
        /// Updates the local repository with any updated session information
        /// </summary>
        private void ProcessSessionHeaderUpdates(HubConnection connection)
        {
            try
            {
                //OK, retrieve the complete list of changes to the repository - we don't do this if there's an update waiting
                SessionHeadersGetRequest sessionsRequest = new SessionHeadersGetRequest(m_SubscriptionState.SessionsVersion);

                connection.ExecuteRequest(sessionsRequest, -1);

                // A null Sessions carries no version, so nothing is recorded. A non-null Sessions
                // with no entries still carries the server's current version, which is recorded
                // below.
                if (sessionsRequest.Sessions == null || sessionsRequest.Sessions.sessions == null || sessionsRequest.Sessions.sessions.Length == 0)
                {
                    Log.Write(LogMessageSeverity.Verbose, LogCategory, "No session header updates available on server", "The server was succesfully contacted, but no new session headers are available.");
                    
                    if (sessionsRequest.Sessions != null)
                    {
                        //we didn't find any new ones, but we still need to update the local subscription version if it's newer...
                        // We use the version returned even if it's zero because it signifies there's no sessions on the server either...
                        // don't let another thread flip that off while we're doing it, we're the only ones who can flip it on
                        lock (m_SubscriptionThreadLock)
                        {
                            SetSessionsVersion(sessionsRequest.Sessions.version);

                            // and we do want to update this version in this case because it means we resync the version in the case where things have been reloaded into the server
                            if (m_SessionDataQueue.Count == 0)
                                SetSessionsDataVersion(sessionsRequest.Sessions.version);
                        }
                    }

                    return;
                }

                // If the lock is not obtained, nothing is merged and neither version moves, so the
                // same headers are requested again on a later cycle.
                using(RepositoryLock mutex = GetLock(5))
                {
                    if (mutex == null)
                    {
                        //timeout locking subscription, just wait for the next version notification

                        Log.Write(LogMessageSeverity.Verbose, LogCategory, "Skipping session header updates because subscription is locked", "The server was succesfully contacted and new data is available but the subscription lock couldn't be acquired within the timeout.  This typically means another process is already applying updates and our updates are unnecessary.");
                        
                        return;
                    }
                    
                    // setup for event
                    LogMessageSeverity maxSeverity = LogMessageSeverity.Verbose;
                    Int32 newSessions = 0;
                    Int32 warningSessions = 0;
                    Int32 errorSessions = 0;
                    Int32 criticalSessions = 0;

                    // Each file-available session lands in at most one severity bucket, checked
                    // from critical down. A crashed status counts as critical whatever the message
                    // counts are. The comparisons rely on more severe values being lower in the
                    // enum, so maxSeverity only moves toward Critical. For example, a warning
                    // session and then an error session give Error, and a critical session at any
                    // point leaves Critical.
                    foreach (SessionXml sessionSummary in sessionsRequest.Sessions.sessions)
                    {
                        //add warning & error detail
                        SessionDetailXml sessionDetail = sessionSummary.sessionDetail;

                        // Sessions with no detail are neither counted nor queued, yet the version
                        // below still advances past them.
                        if (sessionDetail != null)
                        {
                            if (sessionDetail.fileAvailable)
                            {
                                newSessions++;

                                //calculate severity of new sessions
                                if (sessionDetail.criticalMessageCount > 0 || sessionDetail.status == SessionStatusXml.crashed)
                                {
                                    maxSeverity = LogMessageSeverity.Critical;
                                    criticalSessions++;
                                }
                                else if (sessionDetail.errorMessageCount > 0)
                                {
                                    if (maxSeverity > LogMessageSeverity.Error)
                                        maxSeverity = LogMessageSeverity.Error;
                                    errorSessions++;
                                }
                                else if (sessionDetail.warningMessageCount > 0)
                                {
                                    if (maxSeverity > LogMessageSeverity.Warning)
                                        maxSeverity = LogMessageSeverity.Warning;
                                    warningSessions++;
                                }
                                
                                //merge the session into our local repository
                                MergeSessionXml(sessionSummary);

                                // Queue the session data for retrieval
                                QueueSessionData(new Guid(sessionSummary.id));
                            }
                            else
                            {
                                Log.Write(LogMessageSeverity.Verbose, LogCategory, "Skipping session data because session header indicates the file is not available", "If the session data becomes available later, the session version on the server will be updated and we'll get the header again.\r\nSession Id: {0}", sessionSummary.id);
                            }
                        }
                    }

                    // don't let another thread flip that off while we're doing it, we're the only ones who can flip it on
                    lock (m_SubscriptionThreadLock)
                    {
                        SetSessionsVersion(sessionsRequest.Sessions.version);

                        //and we want to update this version too because otherwise subscriptions like SQL ops that don't have any local session details caches to
                        // download will infinite loop through the top of this code.
                        if (m_SessionDataQueue.Count == 0)
                            SetSessionsDataVersion(sessionsRequest.Sessions.version);
                        else
                            m_SessionDataQueueSessionVersion = Math.Max(m_SessionDataQueueSessionVersion, sessionsRequest.Sessions.version);
                       
                    }

                    // raise an event to signal that new sessions were found
                    if (newSessions > 0)
                    {
                        // The state and the event change only when at least one session had a file
                        // available. A batch of unavailable sessions still advances the version
                        // silently.
                        SetDataState(SubscriptionDataState.SessionDataAvailable);

                        OnNewSessionsRetrieved(newSessions, warningSessions, errorSessions, criticalSessions, maxSeverity);
                    }
                }
            }
            catch (Exception ex)
            {
                //Do not choke exceptions - continue processing
                Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Unable to retrieve session headers from the server", "While attempting to retrieve the server session headers an exception was thrown.  The server will be assumed unreachable and not updated.\r\nException:\r\n{0}", ex.Message);
            }
        }

        /// <summary>
        /// Works the session data queue synchronizing it from the server.
        /// </summary>
        private void ProcessSessionDataQueue(HubConnection connection)
        {
            m_UsingBatchMode = false;
            try
            {
                // first check to see if anything is available to work
                Boolean moreWork;
                Int64 sessionsVersion;
                lock (m_SubscriptionThreadLock)
                {
                    moreWork = (m_SessionDataQueue.Count > 0);
                    sessionsVersion = m_SessionDataQueueSessionVersion;
                }

                // loop getting work until we are done
                while (moreWork && !m_SubscriptionUpdated)
                {
                    //OK there's work to do - let's start a batch
                    m_UsingBatchMode = m_DestinationRepository.BatchStart() || m_UsingBatchMode;

                    //now that we have the lock, go get the next session to chew on...
                    Guid nextSessionId;
                    lock (m_SubscriptionThreadLock)
                    {
                        // Peek instead of Dequeue keeps the session at the head of the queue until
                        // MergeSessionData returns. If it throws, the outer catch ends this pass
                        // with the session still queued and still on disk, so it is retried on the
                        // next pass. Not-found and merge failures are swallowed inside
                        // MergeSessionData, so those sessions are dequeued and dropped.
                        nextSessionId = m_SessionDataQueue.Peek();
                    }

                    //Get the data and merge it
                    MergeSessionData(nextSessionId, connection);

                    //We've successfully processed the data so we dequeue the session from our reconstruction list
                    lock (m_SubscriptionThreadLock)
                    {
                        // Dequeue and save happen under one lock so the file never lists a session
                        // that has already been merged. The lock is reentered by
                        // SaveSessionDataQueue, which Monitor allows.
                        m_SessionDataQueue.Dequeue();
                        SaveSessionDataQueue(); //persist that we dequeued it in case we crash

                        // go ahead and sample the count again and get the session data version
                        moreWork = (m_SessionDataQueue.Count > 0);
                        // The target version is sampled again because a header update on another
                        // thread (UpdateSessionSummaries) can raise
                        // m_SessionDataQueueSessionVersion while this loop is downloading.
                        sessionsVersion = m_SessionDataQueueSessionVersion;
                    }
                    //end of the while loop that will check for more work.    
                }

                // The data version only moves once the queue is fully drained and no subscription
                // change is pending. A partial pass leaves it alone, so the remaining sessions are
                // still owed on the next pass.
                if (!moreWork && !m_SubscriptionUpdated)
                {
                    // OK, our work on the static version is complete - update the subscription state to reflect that...
                    SetSessionsDataVersion(sessionsVersion);

                    // and then advise the server of the version we just completed...
                    SessionsVersionUploadRequest uploadRequest = new SessionsVersionUploadRequest(m_DestinationRepository.Id, m_SubscriptionState.SessionsVersion);

                    connection.ExecuteRequest(uploadRequest, -1);
                }
                else if (m_SubscriptionUpdated)
                {
                    // if m_SubscriptionUpdated is true when we get here the subscription loop intends to exit
                    Log.Write(LogMessageSeverity.Verbose, LogCategory, "Suspending session data queue processing due to subscription update", "We've stopped processing the session data queue even though there are still queued sessions because we've been told the subscription has been updated.");
                }
                //Note that we don't need to do anything in the else case because we just exit the loop and restart things...
            }
            catch (Exception ex)
            {
                //Do not choke exceptions - continue processing
                Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Unable to retrieve session headers from the server", "While attempting to retrieve the server session headers an exception was thrown.  The server will be assumed unreachable and not updated.\r\nException:\r\n{0}", ex.Message);
            }
            finally
            {
                // The flag is cleared at the top of this method and by SetConnectionState when it
                // ends the batch on disconnect. BatchEnd therefore runs here at most once, and not
                // at all if the disconnect already ended the batch.
                if (m_UsingBatchMode)
                    m_DestinationRepository.BatchEnd(); //this MUST be last to avoid excess repaints of rapidly changing indexes
            }
        }

        /// <summary>
        /// Update a subscription with a new sessions version number from the server.
        /// </summary>
        /// <param name="newVersion"></param>
        private void SetSessionsVersion(Int64 newVersion)
        {
            lock (m_SubscriptionThreadLock)
            {
                // The state is reread before comparing, so the maximum is taken against the latest
                // stored value rather than an older in-memory copy. Versions never go backwards:
                // with 40 stored, 35 changes nothing and saves nothing, while 42 saves 42. A
                // server answer of 0 therefore never lowers the local version.
                m_SubscriptionState.Refresh();
                Int64 actualLatest = Math.Max(newVersion, m_SubscriptionState.SessionsVersion);

                // Saving only on change also means LastContactDt is touched here only when the
                // version actually moves.
                if (actualLatest != m_SubscriptionState.SessionsVersion)
                {
                    Log.Write(LogMessageSeverity.Verbose, LogCategory, "Updating local sessions version reference", "The local sessions version is being updated from {0} to {1}", m_SubscriptionState.SessionsVersion, actualLatest);
                    m_SubscriptionState.SessionsVersion = actualLatest;
                    m_SubscriptionState.LastContactDt = DateTimeOffset.Now;
                    m_SubscriptionState.Save();
                }
            }
        }

        /// <summary>
        /// Update a subscription with a new sessions version number from the server.
        /// </summary>
        /// <param name="newVersion"></param>
        private void SetSessionsDataVersion(Int64 newVersion)
        {
            lock (m_SubscriptionThreadLock)
            {
                // This follows the same reread-then-max rule as SetSessionsVersion, applied to the
                // data version.
                m_SubscriptionState.Refresh();
                Int64 actualLatest = Math.Max(newVersion, m_SubscriptionState.SessionsDataVersion);

                if (actualLatest != m_SubscriptionState.SessionsDataVersion)
                {
                    Log.Write(LogMessageSeverity.Verbose, LogCategory, "Updating local sessions data version reference", "The local sessions data version is being updated from {0} to {1}", m_SubscriptionState.SessionsDataVersion, actualLatest);
                    m_SubscriptionState.SessionsDataVersion = actualLatest;
                    m_SubscriptionState.LastContactDt = DateTimeOffset.Now;
                    m_SubscriptionState.Save();
                }
            }
        }

        /// <summary>
        /// Set the last contact date/time to the current time
        /// </summary>
        private void SetLastContactDt()
        {
            lock(m_SubscriptionThreadLock)
            {
                m_SubscriptionState.Refresh();

                DateTimeOffset lastContactDt = DateTimeOffset.Now;

                // DateTimeOffset.Now almost always differs from the stored value, so in practice
                // every successful version request rewrites the state.
                if (lastContactDt != m_SubscriptionState.LastContactDt)
                {
                    m_SubscriptionState.LastContactDt = lastContactDt;
                    m_SubscriptionState.Save();
                }
            }
        }

        /// <summary>
        /// Add the file to the list of sessions to be transfered from the hub.
        /// </summary>
        /// <param name="sessionId">The id of the session to queue up.</param>
        private void QueueSessionData(Guid sessionId)
        {
            lock (m_SubscriptionThreadLock)
            {
                // Note that we check to see if we're already queued - because our list of non-synced sessions is now small and quick to process
                //  it is more likely we'll actually remove sessions from this list in short order and it's possible we'll match the version
                //  update over the current session head - we don't want to add the file to the queue more than once in that case.
                if (m_SessionDataQueue.Contains(sessionId))
                    Log.Write(LogMessageSeverity.Verbose, LogCategory, "Redundant attempt to queue session id for data retrieval, will be ignored.", "The session with id {0} has been queued for data retrieval and is already in the queue, so no worries.", sessionId);
                else
                {
                    Log.Write(LogMessageSeverity.Verbose, LogCategory, "Queueing session for full data retrieval", "The session with id {0} has been queued for data retrieval.", sessionId);
                    m_SessionDataQueue.Enqueue(sessionId);
                }

                // The file is rewritten even for a duplicate, which keeps disk and memory
                // identical after every call.
                SaveSessionDataQueue(); //persist the queue in case we're terminated before we hit the idle case...
            }
        }

        /// <summary>
        /// Saves the current session data queue to disk so we can restart in the case the session is terminated.
        /// </summary>
        private void SaveSessionDataQueue()
        {
            Log.Write(LogMessageSeverity.Verbose, LogCategory, "Saving session data queue to disk", "The session data queue for this repository will be saved to disk so the sessions can be retrieved later if this process exits.\r\nQueue data file: {0}", m_SessionDataQueueFileNamePath);

            try
            {
                lock (m_SubscriptionThreadLock)
                {
                    Guid[] sessionIds = m_SessionDataQueue.ToArray();

                    // An empty queue is stored by deleting the file. File.Delete does not treat an
                    // absent file as an error, and LoadSessionDataQueue reads a missing file as an
                    // empty queue.
                    if (sessionIds == null || sessionIds.Length == 0)
                    {
                        Log.Write(LogMessageSeverity.Verbose, LogCategory, "Session data queue is empty, clearing stored state", "Because the session data queue is empty, it will be persisted by simply deleting the file on disk.\r\nSession Queue Data File: {0}", m_SessionDataQueueFileNamePath);
                        
                        File.Delete(m_SessionDataQueueFileNamePath);
                        return; //nothing more to do...
                    }

                    SessionsListXml sessionXmlList = new SessionsListXml();
                    // The list's version holds the queue's target data version, which
                    // LoadSessionDataQueue restores on startup.
                    sessionXmlList.version = m_SessionDataQueueSessionVersion;

                    SessionXml[] serializableList = new SessionXml[sessionIds.Length];
                    for(Int32 fileIndex = 0;fileIndex < sessionIds.Length;fileIndex++)
                    {
                        // Only the id is read back on load, and the deleted and version fields are
                        // written as fixed values.
                        SessionXml sessionXml = new SessionXml(); //basically have to create an empty one to stuff the ID in

                        sessionXml.id = sessionIds[fileIndex].ToString();
                        sessionXml.deleted = false;
                        sessionXml.version = 0;

                        serializableList[fileIndex] = sessionXml;
                    }

                    sessionXmlList.sessions = serializableList;
                    
                    // StreamWriter truncates any existing file, so each save writes the full
                    // queue. If the save throws, the in-memory queue is unchanged and the next
                    // successful save rewrites everything.
                    using (StreamWriter sessionWriter = new StreamWriter(m_SessionDataQueueFileNamePath))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(SessionsListXml));
                        serializer.Serialize(sessionWriter, sessionXmlList);
                    }
                }
            }
            catch (Exception ex)
            {
                //Do not choke exceptions
                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, "Unable to save session data queue to disk", "While attempting to save the session queue to disk, an exception was thrown.\r\nQueue data file: {0}\r\nQueue Count: {1}", m_SessionDataQueueFileNamePath, m_SessionDataQueue.Count);

            }
        }

        private void LoadSessionDataQueue()
        {
            Boolean sessionsAvailable = false;

            Log.Write(LogMessageSeverity.Verbose, LogCategory, "Loading session data queue from disk", "If present, the session data queue stored on disk for this repository will be loaded so the sessions will be retrieved.\r\nQueue data file: {0}", m_SessionDataQueueFileNamePath);

            lock (m_SubscriptionThreadLock)
            {
                try
                {
                    if (m_SessionDataQueue.Count > 0)
                    {
                        Log.Write(LogMessageSeverity.Warning, LogCategory, "Session queue already has items at start of queue load", "When starting the process to load the session queue from disk, it was detected that the queue already has items in it.  These will be dropped (but may come back if they're in the copy on disk)\r\nExiting Items: {0}", m_SessionDataQueue.Count);
                        // The same Queue instance is reused on every run of
                        // SubscriptionProcessLoop, so leftovers from an earlier run are cleared
                        // before the file is read.
                        m_SessionDataQueue.Clear(); //it can happen because we reuse the collection rather than create a new one
                    }

                    if (File.Exists(m_SessionDataQueueFileNamePath) == false)
                        Log.Write(LogMessageSeverity.Verbose, LogCategory, "Session queue state on disk was empty", "The session queue data file was not found, signifying either first time start up or no sessions were left in the queue.");
                    else
                    {
                        XmlSerializer deserializer = new XmlSerializer(typeof(SessionsListXml));
                        SessionsListXml sessionXmlList;
                        using (StreamReader sessionReader = new StreamReader(m_SessionDataQueueFileNamePath))
                        {
                            sessionXmlList = (SessionsListXml)deserializer.Deserialize(sessionReader);
                        }

                        if (sessionXmlList == null || sessionXmlList.sessions == null || sessionXmlList.sessions.Length == 0)
                            Log.Write(LogMessageSeverity.Verbose, LogCategory, "Session queue state on disk was empty", "The session queue data file was found and successfully parsed, but there were no sessions to load.");
                        else
                        {
                            Log.Write(LogMessageSeverity.Information, LogCategory, "Session queue state on disk had sessions to be loaded", "The session queue data file was found and successfully parsed.  It contains {0} sessions to load.  When fully processed the session data version will be {1}", sessionXmlList.sessions.Length, sessionXmlList.version);
                            // The target version is restored only when the file holds at least one
                            // session. An empty or missing file leaves the current value.
                            m_SessionDataQueueSessionVersion = sessionXmlList.version;

                            //Load each session id into our queue...
                            foreach (SessionXml sessionID in sessionXmlList.sessions)
                            {
                                // Each entry is parsed separately, so one bad id loses only that
                                // entry and the rest still load.
                                try
                                {
                                    m_SessionDataQueue.Enqueue(new Guid(sessionID.id));
                                    sessionsAvailable = true;
                                }
                                catch (Exception ex)
                                {
                                    Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, "Unable to load session id into session data queue", "While attempting to load the session queue from disk, a session failed to parse so it could be loaded.");
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    //Do not choke exceptions
                    Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, "Unable to load session data queue from disk", "While attempting to load the session queue from disk, an exception was thrown.  Recovered Queue Count: {0}", m_SessionDataQueue.Count);
                }
            }

            // The state change is raised after the lock is released, so StateChanged handlers
            // never run while holding m_SubscriptionThreadLock.
            if (sessionsAvailable)
                SetDataState(SubscriptionDataState.SessionDataAvailable);
        }

        /// <summary>
        /// Controls the subscription lifetime, spawning other threads to process parts of the sync and handling the all-important background
        /// continuous aspect.
        /// </summary>
        private void SubscriptionMain()
        {
            // We start off by being "down", so our transitions will be accurate
            SetConnectionState(ChannelConnectionState.Disconnected);
            SetDataState(SubscriptionDataState.Unknown);

            RepositoryLock subscriptionLock = null;

            //OK, this thread will run forever until we switch to different thread (which recreates this thread)
            try
            {
                // the background thread normally just goes into a pause/wait until it has 
                // something to do - either checking for updates, uploading data, or downloading data...
                while (m_ApplicationExiting == false)
                {
                    // make sure we are not in a subscription that just got configured...
                    while(m_Subscription.IsConnected == false)
                    {
                        // sleep until the configuration gets updated
                        SleepUntilNextCheck(m_SubscriptionBackgroundCheckInterval);
                        m_SubscriptionUpdated = false; //OK, one of those is in the queue, so use it...
                    }

                    // create/verify we have the lock so it doesn't disappear on us in multi-thread circumstances (sigh)
                    subscriptionLock = RepositoryLockManager.Lock(this, m_SubscriptionPath, BackgroundMultiprocessLockName, 0);

                    // loop forever trying to get the lock if we don't already have it...
                    while (subscriptionLock == null && m_ApplicationExiting == false)
                    {
                        // Without the lock, the attempt repeats every 30 s until it succeeds or
                        // the application exits.
                        SleepUntilNextCheck(m_MultiprocessLockCheckInterval);
                        subscriptionLock = RepositoryLockManager.Lock(this, m_SubscriptionPath, BackgroundMultiprocessLockName, 0);
                    }

                    // Null here only when the loop above ended because the application is exiting.
                    if (subscriptionLock != null)
                    {
                        //now that we have the lock, we don't need to keep checking...
                        SubscriptionProcessLoop();

                        // The background lock is released after every inner run, so another
                        // process or tool can take over the subscription before the outer loop
                        // tries again.
                        subscriptionLock.Dispose();
                        subscriptionLock = null; //allow other subscriptions or tools to load and sync
                    }

                    // since we have no idea what broke we restart our subscription...
                    // May land right back out if there is a serious structural issue
                }

                // must have been application exit
                Log.Write(LogMessageSeverity.Information, LogCategory, "Repository Subscription Engine Thread Exiting Normally.", null);
            }
            catch (Exception ex)
            {
                //Publish any failure in this critical thread and exit
                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, "Repository Subscription Engine Thread Failed", "The background repositoyr subscription engine thread is about to exit because of an exception ({0}): {1}", ex.GetType().FullName, ex.Message);
                // The finally still runs after this return, releasing the lock and marking the
                // thread failed.
                return;
            }
            finally
            {
                // make sure to release things - not much we can do if the release fails
                if (subscriptionLock != null)
                    subscriptionLock.Dispose();

                lock (m_SubscriptionThreadLock)
                {
                    // Marking the thread failed lets the next Start create a new thread. The pulse
                    // wakes anyone waiting on the lock for this thread to end.
                    m_SubscriptionThreadFailed = true;
                    m_SubscriptionThread = null; //nothing left for us...
                    System.Threading.Monitor.PulseAll(m_SubscriptionThreadLock);
                }
            }
        }

        /// <summary>
        /// The inner loop of subscription management that is done while holding the multi-process synchronizer,
        /// continuously checks the subscription for new changes to include all background work that is done.
        /// </summary>
        /// <remarks>We can exit when we realize we don't have a valid subscription so we'll try that check periodically.</remarks>
        private void SubscriptionProcessLoop()
        {
            SetConnectionState(ChannelConnectionState.Disconnected);
            SetDataState(SubscriptionDataState.Unknown);

            if (m_Subscription.IsConnected == false)
            {
                // out of here!
                return;
            }

            HubConnection connection = null;
            try
            {
                // This clears any change flagged by RefreshSubscription before this run, so only
                // changes made during the run end the inner loop.
                m_SubscriptionUpdated = false;

                // setup a time to force things to get rechecked occasionally
                DateTimeOffset updateConfigurationAt = DateTimeOffset.Now + m_HubConfigurationRecheckInterval;

                // create a connection which we'll reuse through all our processing
                connection = m_Subscription.CreateConnection();

                // Be sure to handle any connection state event to make sure we know and can report the state
                connection.ConnectionStateChanged += Channel_ConnectionStateChanged;

                // load in any session data queue
                LoadSessionDataQueue();

                // inner loop... We won't exit until there is a subscription update waiting from the server or the server tells us the hub doesn't exist (which is a sign
                //  that somebody has modified the configuration), both of which would be flagged by m_SubscriptionUpdated
                while (m_SubscriptionUpdated == false && m_ApplicationExiting == false)
                {
                    // get the thread lock so we can safely flip m_ForceSubscriptionCheck
                    lock (m_SubscriptionThreadLock)
                    {
                        // Stamping the check time at the start of a pass means the following sleep
                        // is measured from here, not from the end of processing. With a 30 s
                        // interval, a 10 s pass sleeps about 20 s, and a 40 s pass does not wait
                        // at all.
                        m_ForceSubscriptionCheck = false;
                        // Clearing the force flag before processing means a RetrieveSessionData
                        // call made during this pass leaves it set, so the next sleep returns
                        // immediately.
                        m_LastSubscriptionCheck = DateTimeOffset.Now; // make sure there is plenty of wait room...

                        // in case anybody is waiting for signals...
                        System.Threading.Monitor.PulseAll(m_SubscriptionThreadLock);
                    }

                    // The non-repository data might have changed, so update the subscription information...
                    if (updateConfigurationAt < DateTimeOffset.Now)
                    {
                        // refresh the hub info, this flips HubId to empty if hub got deleted
                        try
                        {
                            // A failed reconnect is only logged, and the loop continues with the
                            // existing configuration.
                            connection.Reconnect(); //updates the subscription config
                        }
                        catch (Exception ex)
                        {
                            //ignore - we'll try again at the next recheck interval
                            Log.Write(LogMessageSeverity.Information, LogWriteMode.Queued, ex, LogCategory, "Unable to Update Hub Configuration (probably network or hub unavailable)", "Reconnect Exception: {0}", ex.Message);
                        }

                        // The next recheck is scheduled from now even after a failure, so a
                        // failing hub is retried every 15 minutes rather than on every cycle.
                        updateConfigurationAt = DateTimeOffset.Now + m_HubConfigurationRecheckInterval;
                    }

                    // check and process once...
                    SubscriptionProcessOnce(connection);

                    // this will return even if somebody FORCES a check - that's OK, the loop just checks again...
                    SleepUntilNextCheck(m_SubscriptionBackgroundCheckInterval);
                }

                // A configuration change makes the stored queue and versions meaningless. The file
                // is deleted and the state reset here, and the in-memory queue is cleared by
                // LoadSessionDataQueue on the next run.
                if (m_SubscriptionUpdated == true)
                {
                    Log.Write(LogMessageSeverity.Information, LogCategory, "Flushing session data queue due to configuration change", "Any incomplete work will need to be recalculated when we reload the new configuration");

                    // We also have to flush our session data queue if there is one - it's no longer valid
                    File.Delete(m_SessionDataQueueFileNamePath);

                    //and flip off our version numbers since we are closing our link with the server 
                    m_SubscriptionState.Reset();
                    m_SessionDataQueueSessionVersion = 0;
                }
                //NOTE: No need to check if somebody wants us to exit because this is checked in the outer loop and 
                // it's not going to be any different

                // We exit for a variety of reasons, but mostly because there has been a change to the local repository that
                // we should respond to.  Other conditions are that the hub ID has changed (because we may have to go 
                // somewhere else to get the information) or semibackground checks.  These all imply we should just
                // revisit the logic of the outer loop and see what we should do next.
                Log.Write(LogMessageSeverity.Information, LogCategory, "Subscription process loop completing normally", "The subscription process loop is completing without error, typically due to the configuration of the subscription changing.");
                // fall thru and get out
            }
            catch (Exception ex)
            {
                //Publish any failure in this critical thread and exit
                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, "Subscription process loop failed", "The repository subscription processing loop is exiting early because of an exception ({0}): {1}", ex.GetType().FullName, ex.Message);
                // After this return the finally still disposes the connection and reports
                // Disconnected and Unknown. SubscriptionMain then releases its lock and goes
                // around again.
                return;
            }
            finally
            {
                if (connection != null)
                {
                    // The handler is detached before Dispose, so the disposed connection no longer
                    // calls back into this engine.
                    connection.ConnectionStateChanged -= Channel_ConnectionStateChanged;
                    connection.Dispose();
                }

                // The down state is reported whether or not the connection raised its own event,
                // so listeners always see the loop end.
                SetConnectionState(ChannelConnectionState.Disconnected);
                SetDataState(SubscriptionDataState.Unknown);
            }
        }

        private void SubscriptionProcessOnce(HubConnection connection)
        {
            Boolean gotNewSessions = false;
            Boolean doSessionUpdate = false;

            Boolean inError;
            // This version request also serves as the reachability probe for each pass. On failure
            // it returns 0, so callers go by inError, not by the value.
            Int64 serverSessionsVersion = GetServerSessionsVersion(connection, out inError);
            if (inError == false)
            {
                // The expiration is taken only from a successful call, so a failed probe keeps the
                // last known date.
                m_ExpirationDt = connection.ExpirationDt;
            }

            // An expired hub also sets the Expired data state. A plain failure changes only the
            // connection state and leaves the data state as it was.
            if (inError || connection.Status == HubStatus.Expired)
            {
                SetConnectionState(ChannelConnectionState.Disconnected);
                if (connection.Status == HubStatus.Expired)
                    SetDataState(SubscriptionDataState.Expired);
                return;
            }

            if (!connection.IsAuthenticated)
            {
                try
                {
                    // An authorization failure and a not-found response both map to
                    // NotAuthenticated. Any other exception only disconnects, and the data state
                    // is left unchanged.
                    connection.Authenticate();
                }
                catch (WebChannelAuthorizationException)
                {
                    SetDataState(SubscriptionDataState.NotAuthenticated);
                    inError = true;
                }
                catch (WebChannelFileNotFoundException)
                {
                    SetDataState(SubscriptionDataState.NotAuthenticated);
                    inError = true;
                }
                catch (Exception)
                {
                    //swallow - we'll error below anyway...
                    inError = true;
                }
            }

            // Re-sample the connection state now...
            if (inError)
            {
                SetConnectionState(ChannelConnectionState.Disconnected);
                return;
            }

            //Try to ensure that we have a live client object, if we can...
            LiveSessionsClient liveClient = null;
            SetLiveClient(liveClient);

            // double check if we are subscribed to the hubid...
            lock (m_SubscriptionThreadLock)
            {
                // An equal or newer local version means there is nothing to fetch. Only a strictly
                // higher server version flags new sessions.
                if (m_SubscriptionState.SessionsVersion < serverSessionsVersion)
                {
                    // flag we have work to do
                    gotNewSessions = true;

                    // In Manual mode gotNewSessions stays true, so the state remains
                    // SessionsAvailable and UpToDate is not set at the end of this pass.
                    if (m_Subscription.SyncMode != SessionSynchronizationMode.Manual)
                    {
                        //since our choice is set to automatic, we'll flag that we continue working...
                        doSessionUpdate = true;
                    }
                    //otherwise we hold the API answer until somebody asks for data...
                }

                System.Threading.Monitor.PulseAll(m_SubscriptionThreadLock);
            }

            if (gotNewSessions)
            {
                Log.Write(LogMessageSeverity.Information, LogCategory, "New Sessions Available on Server", "The server reported it has sessions version {0} which is better than our current reference version of {1} so we'll start the update process.", serverSessionsVersion, m_SubscriptionState.SessionsVersion);

                SetDataState(SubscriptionDataState.SessionsAvailable);

                OnNewSessionsAvailable();
            }

            //If we need to handle the headers, notify the active clients and do that before checking the queue
            if (doSessionUpdate == true && m_SubscriptionUpdated == false)
            {
                Log.Write(LogMessageSeverity.Information, LogCategory, "Automatically starting to retrieve session headers", "There are one or more session headers waiting to be retrieved and subscription is not set to manual mode so we'll load them.");

                // note that this will update our subscriptions session version and will use the hub API...
                ProcessSessionHeaderUpdates(connection);

                //reset the condition so that we don't do it again
                gotNewSessions = false;
            }

            // check the queue...but make sure nobody is changing the headers when we do this check...
            Boolean doDataUpdate = false;
            Boolean moreWork;

            lock (m_SubscriptionThreadLock)
            {
                moreWork = (m_SessionDataQueue.Count > 0);

                // Only Automatic mode drains the data queue here. In every other mode queued
                // sessions stay queued.
                if (m_Subscription.SyncMode == SessionSynchronizationMode.Automatic)
                {
                    if (moreWork)
                        doDataUpdate = true;
                }
                //otherwise we hold the API answer until somebody asks for data...

                // Always pulse - we might be being waited for to see if there is data, etc
                System.Threading.Monitor.PulseAll(m_SubscriptionThreadLock);
            }

            //OK, if dataUpdate is still true, it's time to do some work...
            if (doDataUpdate && m_SubscriptionUpdated == false)
            {
                Log.Write(LogMessageSeverity.Information, LogCategory, "Automatically starting to process the session data queue", "There are one or more items in the session data queue waiting to be processed and subscription is set to automatic mode so we'll load them.");
                SetDataState(SubscriptionDataState.SessionDataAvailable);
                ProcessSessionDataQueue(connection);
                moreWork = false;
            }
            //All other cases, we let the API take it over...

            if (gotNewSessions == false && moreWork == false)
            {
                //OK, nothing new available or waiting from the server, so make sure we flag that what we have locally is knowing
                SetDataState(SubscriptionDataState.UpToDate);
            }
        }

        private void SetLiveClient(LiveSessionsClient client)
        {
            LiveSessionsClient oldClient;
            lock (m_Lock)
            {
                // Reference equality makes a repeated assignment, including null to null, raise no
                // event.
                if (ReferenceEquals(m_LiveClient, client))
                    return; //nothing to do here.

                oldClient = m_LiveClient;
                m_LiveClient = client;
            }

            // The event is raised outside m_Lock and before the old client is disposed. Handlers
            // reading LiveClient see the new client while the old one is not yet disposed.
            OnLiveClientChanged();

            //dispose the old client now that it has been replaced
            if (oldClient != null)
            {
                try
                {
                    oldClient.Dispose();
                }
                catch(Exception ex)
                {
                    Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Network.Client", "Unable to safely dispose the live sessions client while switching it", "Some memory or other resources may not be freed.\r\nException: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Waits the background thread until the next check interval has passed.  If anything is signaled then
        /// the check will be done ahead of time.
        /// </summary>
        /// <param name="checkInterval">The duration to wait before checking again, if nothing is signaled.</param>
        private void SleepUntilNextCheck(TimeSpan checkInterval)
        {
            lock (m_SubscriptionThreadLock)
            {
                //calculate the date/time at which we will for sure next check - either forcing a check or monitoring for signals
                DateTimeOffset nextCheck = m_LastSubscriptionCheck + checkInterval;

                // This loop wakes at least once a second, because Wait releases the lock for up to
                // 1000 ms. A PulseAll alone does not end the wait. It only makes the loop re-test
                // its conditions, so a caller must set m_ForceSubscriptionCheck,
                // m_SubscriptionUpdated or m_ApplicationExiting for the sleep to end early.
                // m_ApplicationExiting is set without a pulse, so it is seen within a second. With
                // m_LastSubscriptionCheck still at MinValue, MinValue plus 30 s lies in the past
                // and the first call returns at once.
                while ( !m_ForceSubscriptionCheck && nextCheck > DateTimeOffset.Now
                        && !m_SubscriptionUpdated && !m_ApplicationExiting )
                {
                    //wait for a second to see if somebody wants us to wake up ahead of time
                    System.Threading.Monitor.Wait(m_SubscriptionThreadLock, 1000);
                }

                //remember when we last woke up to make sure we don't hammer somebody on error...
                m_LastSubscriptionCheck = DateTimeOffset.Now;

                // In case anybody is waiting for signals...
                System.Threading.Monitor.PulseAll(m_SubscriptionThreadLock);
            }
        }

        /// <summary>
        /// Get a repository lock to prevent multiple threads and processes from colliding.
        /// </summary>
        /// <param name="timeout">The timeout to wait for the lock.</param>
        /// <returns>A waitobj you can use to signal once you're done, or null if timeout was exceeded.</returns>
        private RepositoryLock GetLock(Int32 timeout)
        {
            // this locks things to prevent two threads and/or processes from writing against
            //  the same file...
            return RepositoryLockManager.Lock(this, m_SubscriptionPath, MultiprocessLockName, timeout);
        }

        /// <summary>
        /// Updates the current connection state and raises the change event if it changed.
        /// </summary>
        /// <param name="newState">The new connection state.</param>
        private void SetConnectionState(ChannelConnectionState newState)
        {
            // The event is raised only on an actual change, so repeated Disconnected calls at loop
            // exit are silent.
            if (m_ConnectionState == newState)
                return; //nothing to do here

            m_ConnectionState = newState;

            // A disconnect ends any open batch at once and clears the flag, so
            // ProcessSessionDataQueue does not end it a second time.
            if (m_UsingBatchMode && newState == ChannelConnectionState.Disconnected)
            {
                m_DestinationRepository.BatchEnd();
                m_UsingBatchMode = false;
            }

            OnStateChanged(m_DataState, m_ConnectionState, m_ExpirationDt);
        }

        /// <summary>
        /// Updates the current data state and raises the change event if it changed.
        /// </summary>
        /// <param name="newState">The new Data state.</param>
        private void SetDataState(SubscriptionDataState newState)
        {
            if (m_DataState == newState)
                return; //nothing to do here

            m_DataState = newState;

            // The event always carries both states and the expiration, so a data change also
            // reports the current connection state.
            OnStateChanged(m_DataState, m_ConnectionState, m_ExpirationDt);
        }

        /// <summary>
        /// When we detect the connection has changed state, we need to let somebody know...
        /// </summary>
        private void Channel_ConnectionStateChanged(object sender, ChannelConnectionStateChangedEventArgs e)
        {
            HubConnection connection = sender as HubConnection;
            if (connection != null)
            {
                // we need to save this so that the expiration date is current
                m_ExpirationDt = connection.ExpirationDt;
            }
            // The expiration is stored first, so the state event raised here carries the
            // connection's current date.
            SetConnectionState(e.State);
        }
    }
}
