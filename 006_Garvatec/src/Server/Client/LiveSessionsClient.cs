using System;
using System.Collections.Generic;
using System.ComponentModel;
using Garvatec.Analyst.Data;
using Garvatec.Data;
using Garvatec.Messaging.Net;
using Garvatec.Monitor;
using Garvatec.Monitor.AddIn.Internal;

namespace Garvatec.Server.Client
{
    /// <summary>
    /// A network client for a content server that is used by an analyst to discover which sessions
    ///   are currently live.
    /// </summary>
    public class LiveSessionsClient : NetworkClient
    {
        /// <summary>
        /// Construct the client using the default file version information
        /// </summary>
        public LiveSessionsClient(NetworkConnectionOptions options, Guid repositoryId, UserDataPreferences userDataPreferences)
            : this(options, repositoryId, userDataPreferences, FileHeader.DefaultMajorVersion, FileHeader.DefaultMinorVersion)
        {
        }

        /// <summary>
        /// Construct the client using custom file versioning information
        /// </summary>
        public LiveSessionsClient(NetworkConnectionOptions options, Guid repositoryId, UserDataPreferences userDataPreferences, 
                                int majorVersion, int minorVersion)
            : base(options, true, majorVersion, minorVersion) //we can send commands.
        {
            // The data source and controller are built here, so ActionRefresh, which Connect may
            // call, returns early if the controller is still null.
            lock (m_Lock)
            {
                m_RepositoryId = repositoryId;
                m_UserDataPreferences = userDataPreferences;

                // The data source keeps a reference back to this client, which every LiveSession
                // it creates receives.
                m_LiveSessionDataSource = new LiveSessionDataSource(m_RepositoryId, this, m_UserDataPreferences);
                // The controller pulls changes from the data source through Synchronize, so
                // sessions added or removed by network messages only show up in RootList after a
                // refresh.
                m_SessionListController = new BindingListController<SessionSummaryCollection, ISessionSummary>(m_LiveSessionDataSource, null);
            }
        }

        /// <summary>
        /// A collection of sessions, this may change over time due to asynchronous communication
        /// </summary>
        /// <remarks>This is backed by a robust object which creates new collections, so you can enumerate this collection
        /// as soon as you get it, but you should get a new collection instance after calling Refresh.</remarks>
        public SessionSummaryCollection Sessions
        {
            get
            {
                return m_SessionListController.RootList;
            }
        }

        /// <summary>
        /// Specify the synchronization object to use when dispatching events on this object
        /// </summary>
        public ISynchronizeInvoke SyncObject
        {
            get { return m_SessionListController.SyncObject; }
            set { m_SessionListController.SyncObject = value; }
        }

        /// <summary>
        /// Search for a live session
        /// </summary>
        /// <param name="sessionId">The session ID to search for</param>
        /// <returns>The live session with the specified ID or null if it wasn't found.</returns>
        public LiveSession FindLiveSession(Guid sessionId)
        {
            return m_LiveSessionDataSource.FindLiveSession(sessionId);
        }

        /// <summary>
        /// Send a command to the content server.
        /// </summary>
        public void SendToServer(Guid id, SessionCriteria criteria)
        {
            SendSessionCommandMessage message = new SendSessionCommandMessage(id, criteria);
            SendMessage(message);
        }

        /// <summary>
        /// Refresh the list of sessions making sure a new list is available immediately afterwards.
        /// </summary>
        /// <remarks>Call after setting any filters to make sure you get the latest data (otherwise you will have to wait until the
        /// next heardbeat or event)</remarks>
        public void Refresh()
        {
            try
            {
                ActionRefresh();
            }
            catch (Exception ex)
            {
                Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Loupe.Network.Client", 
                    "Unable to refresh live sessions client", "Exception: {0}", ex.Message);
            }
        }

        ///<summary>
        /// Connects the network client source and begins the synchronization process.
        /// </summary>
        protected override bool Connect()
        {
            //send a register command for the current user.
            RegisterAnalystCommandMessage registerMessage = new RegisterAnalystCommandMessage(m_RepositoryId, Log.SessionSummary.FullyQualifiedUserName);
            // The register message is sent before the refresh so the server knows the analyst and
            // repository before list data is requested.
            SendMessage(registerMessage);

            //force a refresh from the server
            ActionRefresh();

            //and tell the underlying system we connected OK
            return true;
        }

        /// <summary>
        /// Transfers data from and to the network after a connection has been established and within a set timeframe. Called repeatedly.
        /// </summary>
        protected override void TransferData()
        {
            NetworkMessage networkMessage = null;

            // Drains every message that is waiting, stopping at the first null read, so a single
            // TransferData call may process several messages.
            do
            {
                networkMessage = ReadNetworkMessage();
                if (networkMessage != null)
                {
                    //now determine what we actually got
                    SessionHeaderMessage headerMessage = networkMessage as SessionHeaderMessage;
                    SessionClosedMessage closeMessage = networkMessage as SessionClosedMessage;
                    try
                    {
                        if (headerMessage != null)
                        {
                            //Add Session
                            headerMessage.SessionHeader.HasData = true;
                            m_LiveSessionDataSource.AddUpdateSession(headerMessage);
                            // MarkDirty only flags the list; queued changes are applied on the
                            // next controller refresh.
                            m_SessionListController.MarkDirty();
                        }
                        else if (closeMessage != null)
                        {
                            //Close Session
                            m_LiveSessionDataSource.RemoveSession(closeMessage.SessionId);
                            m_SessionListController.MarkDirty();
                        }

                        //Refresh the whole list if it's been a while, we want the most responsive updates we have as soon as there is data.
                        if (m_SessionListController.LastRefresh.AddSeconds(30) < DateTimeOffset.Now)
                        {
                            m_SessionListController.Refresh(true, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A message that throws is logged and skipped, and the loop goes on
                        // reading the rest.
                        Log.Write(LogMessageSeverity.Error, "Loupe.Network.Client", "Unable to process network message, message will be dropped",
                                                "While processing a {0} an exception was thrown:\r\nException {1}: {2}", 
                                                networkMessage.GetType().ToString(), ex.GetType(), ex.Message);
                    }
                }
            } while (networkMessage != null);
        }

        void ActionRefresh()
        {
            //if we haven't been initialized yet, don't refresh yet.
            if (m_SessionListController == null)
                return;

            //Ok, we're connected now, update the session list according to whatever filter it has.
            m_SessionListController.Refresh(true, false);
        }

        private class LiveSessionDataSource : IDynamicDataSource<SessionSummaryCollection>
        {

            /// <summary>
            /// Construct the data source to maintain a collection of sessions for this server
            /// </summary>
            public LiveSessionDataSource(Guid repositoryId, LiveSessionsClient client, UserDataPreferences userDataPreferences)
            {
                m_RepositoryId = repositoryId;
                m_Client = client;
                m_UserDataPreferences = userDataPreferences;

                // Two minutes; the dead-session sweep in Synchronize compares LastContact against
                // this.
                DeadSessionThreshold = new TimeSpan(0, 2, 0);
            }

            /// <summary>
            /// Sessions that have been silent for longer than this are treated as dead.
            /// </summary>
            public TimeSpan DeadSessionThreshold { get; set; }

            /// <summary>
            /// Adds or updates the specified session based on its header information.
            /// </summary>
            /// <remarks>This process is asynchronous.</remarks>
            public void AddUpdateSession(SessionHeaderMessage header)
            {
                lock (m_Lock)
                {
                    //Add to the pending commands - this prevents double updating in race conditions where the
                    // sender might not be synchronous with the receiver.
                    m_PendingCommands.Enqueue(new ChangeArgument(null, header));
                }
            }

            /// <summary>
            /// Flags the session as being closed.
            /// </summary>
            /// <remarks>This process is asynchronous.</remarks>
            public void RemoveSession(Guid sessionId)
            {
                lock (m_Lock)
                {
                    m_PendingCommands.Enqueue(new ChangeArgument(sessionId, null));
                }
            }

            /// <summary>
            /// Find a specific session by ID.
            /// </summary>
            /// <param name="sessionId">The session ID to find</param>
            /// <returns>A LiveSession instance or null if the session isn't in the live sessions source.</returns>
            public LiveSession FindLiveSession(Guid sessionId)
            {
                LiveSession session;
                lock (m_Lock)
                {
                    m_LiveSessions.TryGetValue(sessionId, out session);
                    return session;
                }
            }

            #region IDynamicDataSource<ISessionSummary>

            void IDynamicDataSource<SessionSummaryCollection>.Synchronize(SessionSummaryCollection list, out IList<IDynamicData> deferredUpdates)
            {
                // Synchronize runs on the controller's refresh, not on the network thread, so
                // header and close messages queued since the last pass are applied here in arrival
                // order.
                deferredUpdates = new List<IDynamicData>(); //our deferred updates are lightweight but can only be handled by the event thread - so we defer them to here.

                ChangeArgument[] pendingCommands;

                lock (m_Lock)
                {
                    //Dequeue all the commands we've been asked to process (all in a lock to minimize lock contention)
                    pendingCommands = m_PendingCommands.ToArray();
                    m_PendingCommands.Clear();
                }

                foreach (ChangeArgument command in pendingCommands)
                {
                    // A command carries either a session ID (a close) or a header (an add or
                    // update), never both, so a non-null ID alone selects removal.
                    if (command.SessionId != null)
                    {
                        PerformRemoveSession(list, command.SessionId.Value);
                    }
                    else
                    {
                        PerformAddUpdateSession(list, deferredUpdates, command.Header);
                    }
                }

                //now check for dead sessions
                DateTime oldestGoodSession = DateTime.Now.AddSeconds(DeadSessionThreshold.TotalSeconds * -1);
                // Walks backwards so that RemoveAt does not shift the entries still to be visited.
                for (int index = list.Count - 1; index >= 0; index--)
                {
                    ISessionSummary session = list[index];

                    LiveSession liveSession;
                    lock (m_Lock)
                    {
                        m_LiveSessions.TryGetValue(session.Id, out liveSession);
                    }
                    // A list entry with no matching live session is also dropped, which covers
                    // entries left over from a closed session or from an add that lost the race to
                    // the map.
                    if (liveSession == null || liveSession.LastContact < oldestGoodSession)
                    {
                        list.RemoveAt(index); //remove this one - we don't have a complete session for it (we are only told about ones with data) or
                        // the session was never explicitly declared dead before the client disconnected.
                    }
                }

            }

            string IDynamicDataSource<SessionSummaryCollection>.LogCategory
            {
                get { return "Loupe.Network.Client"; }
            }

            #endregion

            private void PerformAddUpdateSession(SessionSummaryCollection sessions, IList<IDynamicData> deferredUpdates, SessionHeaderMessage header)
            {
                //make the initial session object if necessary.
                LiveSession liveSession;
                lock (m_Lock)
                {
                    m_LiveSessions.TryGetValue(header.SessionHeader.Id, out liveSession);
                }

                // The map is checked and filled under two separate locks, so another pass can
                // insert the same ID in between; the Add below then throws on the duplicate key
                // and the catch absorbs it.
                if (liveSession == null)
                {
                    liveSession = new LiveSession(header.SessionHeader, m_RepositoryId, m_Client);
                    // A session whose first header already reports it closed is not put in the map
                    // but still reaches the list below, and the IsClosed check at the end removes
                    // it again.
                    if (liveSession.IsClosed == false)
                    {
                        //We don't track closed sessions in the live list.
                        try
                        {
                            lock (m_Lock)
                            {
                                m_LiveSessions.Add(liveSession.Id, liveSession);
                            }
                        }
                        catch (Exception ex)
                        {
                            //there's a potential race condition where two threads could collide in doing this operation
                            // because we have to be outside the lock when adding to the event collection (it must be synchronous
                            // with the event thread) - so we'll just eat the add.
                            Log.Write(LogMessageSeverity.Information, LogWriteMode.Queued, ex, "Loupe.Network.Client",
                                "Unable to add a new session to the sessions list, likely because it was already added in a race condition",
                                "To prevent deadlocks we add items to the event collection outside of the lock so it's possible a race condition could lead to a double add.\r\nException: {0}",
                                ex.Message);
                        }
                    }
                }
                else
                {
                    liveSession.Update(header.SessionHeader);
                }

                ISessionSummary listSession;
                // The cast assumes every entry in the list was added by this method as a
                // ReadOnlySessionSummary.
                if (sessions.TryGetValue(liveSession.Id, out listSession))
                {
                    ReadOnlySessionSummary readOnlySession = (ReadOnlySessionSummary)listSession;
                    // Only summaries whose Update reports a change are deferred, so the event
                    // thread raises change events just for entries that differ.
                    if (readOnlySession.Update(header.SessionHeader, true))
                    {
                        deferredUpdates.Add(readOnlySession);
                    }
                }
                else
                {
                    // New entries go straight into the list, while changes to existing entries are
                    // left to the deferred updates for the event thread.
                    sessions.Add(new ReadOnlySessionSummary(liveSession.SessionHeader, m_UserDataPreferences));
                }

                if (liveSession.IsClosed)
                {
                    //I know there's no way this session could be in the sessions list, but I want this code
                    // to be consistent and to avoid race conditions it's important to clean up BOTH
                    // the live session list and the event list, so...
                    PerformRemoveSession(sessions, liveSession.Id);
                }
            }

            /// <summary>
            /// Removes from both the list and the live map; both calls are made even when the ID is
            /// in neither.
            /// </summary>
            private void PerformRemoveSession(SessionSummaryCollection sessions, Guid sessionId)
            {
                sessions.Remove(sessionId);
                lock (m_Lock)
                {
                    m_LiveSessions.Remove(sessionId);
                }
            }

            private class ChangeArgument
            {
                public ChangeArgument(Guid? sessionId, SessionHeaderMessage header)
                {
                    SessionId = sessionId;
                    Header = header;
                }

                public Guid? SessionId { get; private set; }

                public SessionHeaderMessage Header { get; private set; }
            }


            private readonly object m_Lock = new object();

            private readonly Guid m_RepositoryId;
            private readonly LiveSessionsClient m_Client;
            private readonly UserDataPreferences m_UserDataPreferences;

            private readonly Dictionary<Guid, LiveSession> m_LiveSessions = new Dictionary<Guid, LiveSession>();

            private readonly Queue<ChangeArgument> m_PendingCommands = new Queue<ChangeArgument>();
        }

        
        private readonly object m_Lock = new object();

        private readonly Guid m_RepositoryId;
        private readonly BindingListController<SessionSummaryCollection, ISessionSummary> m_SessionListController;
        private readonly LiveSessionDataSource m_LiveSessionDataSource;
        private readonly UserDataPreferences m_UserDataPreferences;
    }
}
