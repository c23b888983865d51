using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

using Garvatec.Data;
using Garvatec.Monitor;
using Garvatec.Messaging;
using Garvatec.Server.Client;

using Garvatec.Analyst.Data;      // for LogMessageSeverity only
using Garvatec.Messaging.Net;
using Garvatec.Server.Messaging.Net.Internal;


namespace Garvatec.Server.Messaging.Net
{
    /// <summary>
    /// This class hosts a local live monitoring server starting with the minimum port numbers necessary (usually 6616  
    /// for agent connections and 6618 for client connections).
    /// </summary>
    public class LiveMonitorServer : IDisposable
    {
        /// <summary>
        /// Category under which every log entry from this server is written.
        /// </summary>
        internal const string LogCategory = "Loupe.Network.Proxy";

        /// <summary>
        /// Each pooled buffer is 8,192 bytes, so the initial pool of 512 buffers holds 512 × 8,192
        /// = 4,194,304 bytes (4 MiB).
        /// </summary>
        internal const int SocketBufferSize = 8 * 1024; // Default socket buffer size, 8 KiB
        /// <summary>
        /// This is only the starting count. The buffer manager grows past it and raises
        /// BufferExpanded, which updates the metrics.
        /// </summary>
        internal const int InitialBufferCount = 512;    // Default buffer count, should be highish and will grow automatically

        /// <summary>
        /// Bound on the session update queue. Once 5,000 updates are waiting, producers block only
        /// for their TryAdd timeout and then the update is not queued.
        /// </summary>
        private const int MaxQueuedUpdates = 5000;      // queue up to 5000 updates

        /// <summary>
        /// Milliseconds between stale-connection sweeps. It is used as both the first delay and the
        /// period of the cleanup timer.
        /// </summary>
        private const int CleanupTimerInterval = 60*1000; // Look for new things to clean up every minute
        /// <summary>
        /// Seconds a socket may stay in the pending list (m_ConnectedProxies) before the sweep
        /// closes it. Sockets promoted to agent, analyst or conversation roles leave that list and
        /// are no longer swept.
        /// </summary>
        private const int StaleConnectionTimeout = 60;    // And remove any socket that doesn't do anything for 60 seconds - note that keep-alives will hold a solid connection

        /// <summary>
        /// Guards the listeners, conversations, proxy lists, pending queues, active agent/analyst
        /// maps and the discovery file. m_ActiveSessions is locked separately on itself.
        /// </summary>
        private readonly Object m_Lock = new object();

        private readonly LiveMonitorServerMetrics m_Metrics;

        /// <summary>
        /// Keyed by conversation Id. Entries are added only after the conversation has started
        /// successfully, and removed when it closes: that removal can run under the conversation's own
        /// lock, which Stop takes while holding m_Lock, so it takes no m_Lock and the map is concurrent.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, NetworkConversation> m_Conversations = new ConcurrentDictionary<Guid, NetworkConversation>();

        /// <summary>
        /// Sockets that are accepted but not yet registered as a control channel or queued for a
        /// live view pairing. The cleanup sweep works only on this list.
        /// </summary>
        private readonly List<NetworkSocketProxy> m_ConnectedProxies = new List<NetworkSocketProxy>();
        /// <summary>
        /// Session list whose ListChanged events feed m_LiveSessionUpdates. Access is serialized by
        /// locking the list itself.
        /// </summary>
        private readonly BindingList<LiveSession> m_ActiveSessions = new SyncBindingList<LiveSession>();
        /// <summary>
        /// Agent control channels keyed by SessionId, at most one per session. A newer proxy for
        /// the same session replaces and closes the older one.
        /// </summary>
        private readonly Dictionary<Guid, NetworkAgentProxy> m_ActiveAgents = new Dictionary<Guid, NetworkAgentProxy>();
        /// <summary>
        /// Analyst control channels keyed by RepositoryId, at most one per repository. A newer
        /// proxy replaces and closes the older one.
        /// </summary>
        private readonly Dictionary<Guid, NetworkAnalystProxy> m_ActiveAnalysts = new Dictionary<Guid, NetworkAnalystProxy>();
        /// <summary>
        /// Set to the current time on every add, replace or remove in m_ActiveAnalysts. The
        /// notifier compares it with its own copy to decide when to take a new snapshot of the
        /// analyst list.
        /// </summary>
        private DateTimeOffset m_LastActiveAnalystsChange;  // tracks whether we have a fresher analyst list we need to update
        /// <summary>
        /// Agent live view channels waiting for an analyst, keyed by ChannelId. Each list is
        /// first-in first-out, and a key is removed once its list is empty.
        /// </summary>
        private readonly Dictionary<Guid, LinkedList<NetworkAgentProxy>> m_PendingAgents = new Dictionary<Guid, LinkedList<NetworkAgentProxy>>();
        /// <summary>
        /// Analyst live view channels waiting for an agent, keyed by ChannelId. Same queueing rules
        /// as m_PendingAgents.
        /// </summary>
        private readonly Dictionary<Guid, LinkedList<NetworkAnalystProxy>> m_PendingAnalysts = new Dictionary<Guid, LinkedList<NetworkAnalystProxy>>();
        /// <summary>
        /// Producer/consumer queue between ListChanged and UnregisterAgent on one side and the
        /// AsyncNotifyAnalyst task on the other. After Stop calls CompleteAdding it can no longer
        /// accept items until Start replaces it.
        /// </summary>
        private BlockingCollection<AgentUpdate> m_LiveSessionUpdates = new BlockingCollection<AgentUpdate>(MaxQueuedUpdates);

        /// <summary>
        /// Starts true so that Start does its work on the first call. It is read without the lock
        /// by IsRunning and the accept callbacks.
        /// </summary>
        private bool m_Stopped = true;

        private TcpListener m_AgentListener;
        private TcpListener m_AnalystListener;

        /// <summary>
        /// Populated only when Start runs with UseSsl set.
        /// </summary>
        private X509Certificate m_ServerCertificate;

        private FileStream m_DiscoveryFile;
        private Task m_LiveSessionUpdateTask;
        private CancellationTokenSource m_CancellationTokenSource;
        /// <summary>
        /// Shared by all proxies of this server through the Buffers property.
        /// </summary>
        private BufferManager m_BufferManager = new BufferManager(InitialBufferCount, SocketBufferSize);
        /// <summary>
        /// Created in Start and disposed in Stop.
        /// </summary>
        private Timer m_CleanupTimer;

        /// <summary>
        /// Create a default instance that doesn't support encryption
        /// </summary>
        public LiveMonitorServer()
        {
            // Handlers are attached before any proxy can exist, so buffer growth and session
            // changes are reported from the first connection.
            m_BufferManager.BufferExpanded += BufferManager_BufferExpanded;
            m_ActiveSessions.ListChanged += ActiveSessions_ListChanged;

            // Port 0 lets the operating system pick a free port. Start then publishes the chosen
            // ports in the discovery file.
            AgentPort = 0;
            ClientPort = 0;
            // The default instance listens on loopback only. The configured constructor binds to
            // all adapters instead.
            BoundAddresses = IPAddress.Loopback;  // Until specified otherwise this is always local 
            // Metrics are created with the ports as configured here. When a port is 0, the metrics
            // record 0 rather than the port actually bound.
            m_Metrics = new LiveMonitorServerMetrics(AgentPort, ClientPort);
            m_Metrics.BufferManagerSize(InitialBufferCount, InitialBufferCount*SocketBufferSize);
        }

        /// <summary>
        /// Create an instance that uses the specified configuration
        /// </summary>
        /// <param name="configuration"></param>
        public LiveMonitorServer(LiveStreamConfiguration configuration)
        {
            m_BufferManager.BufferExpanded += BufferManager_BufferExpanded;
            m_ActiveSessions.ListChanged += ActiveSessions_ListChanged;

            // No SSL certificate is loaded here. It is loaded in Start, so an invalid thumbprint
            // surfaces only when Start is called.
            AgentPort = configuration.AgentPort;
            ClientPort = configuration.ClientPort;
            UseSsl = configuration.UseSsl;
            CertificateName = configuration.CertificateName;
            // Binding to IPAddress.Any accepts connections on every interface, unlike the
            // loopback-only default constructor.
            BoundAddresses = IPAddress.Any; // External clients can connect
            m_Metrics = new LiveMonitorServerMetrics(AgentPort, ClientPort);
            m_Metrics.BufferManagerSize(InitialBufferCount, InitialBufferCount * SocketBufferSize);
        }

        /// <summary>
        /// The configured agent port
        /// </summary>
        public int AgentPort
        {
            get;
            set;
        }

        /// <summary>
        /// The agent port connection options - or null if the server is not running
        /// </summary>
        public NetworkConnectionOptions AgentConnectionOptions
        {
            get
            {
                lock (m_Lock)
                {
                    // Reports the endpoint actually bound, so a configured port of 0 shows the
                    // port the operating system assigned.
                    return (m_AgentListener == null) ? null : GetConnectionOptions((IPEndPoint)m_AgentListener.LocalEndpoint);
                }
            }
        }

        /// <summary>
        /// The configured analyst port
        /// </summary>
        public int ClientPort
        {
            get;
            set;
        }

        /// <summary>
        /// The client port connection options - or null if the server is not running
        /// </summary>
        public NetworkConnectionOptions ClientConnectionOptions
        {
            get
            {
                lock (m_Lock)
                {
                    // Same as AgentConnectionOptions, but for the analyst listener.
                    return (m_AnalystListener == null) ? null : GetConnectionOptions((IPEndPoint)m_AnalystListener.LocalEndpoint);
                }
            }
        }

        /// <summary>
        /// Set to True to use SSL when starting the server
        /// </summary>
        public bool UseSsl
        {
            get;
            set;
        }

        /// <summary>
        /// The thumbprint of the Server certificate (if UseSsl is true)
        /// </summary>
        public string CertificateName
        {
            get;
            set;
        }

        /// <summary>
        /// Specify the network adapters to bind to for new connections 
        /// </summary>
        public IPAddress BoundAddresses
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the current connection options - or null if the server isn't running
        /// </summary>
        /// <param name="endpoint"></param>
        /// <returns></returns>
        private NetworkConnectionOptions GetConnectionOptions(IPEndPoint endpoint)
        {
            // UseSsl is read at call time, so changing the property after Start changes what is
            // reported even though the running listeners are unaffected.
            NetworkConnectionOptions options  = new NetworkConnectionOptions
                {
                    HostName = endpoint.Address.ToString(), 
                    Port = endpoint.Port, 
                    UseSsl = UseSsl
                };

            return options;
        }

        /// <summary>
        /// The loaded server certificate (if any)
        /// </summary>
        public X509Certificate ServerCertificate
        {
            get
            {
                // Throws instead of returning null, so callers must only ask for the certificate
                // when SSL was enabled and the load succeeded.
                if (m_ServerCertificate == null)
                {
                    throw new InvalidOperationException("The server certificate is not available because Ssl is not enabled or it couldn't be found");
                }

                return m_ServerCertificate;
            }
        }

        /// <summary>
        /// The list of current session headers
        /// </summary>
        internal IEnumerable<SessionHeaderMessage> ActiveSessionHeaders
        {
            get
            {
                lock (m_ActiveSessions)
                {
                    // Closed sessions are filtered out. The result is copied to an array while
                    // locked so callers can enumerate it without holding the lock.
                    SessionHeaderMessage[] headers = (from activeSession in m_ActiveSessions
                                                      where !activeSession.IsClosed
                                                      select activeSession.SessionHeaderMessage).ToArray();

                    return headers;
                }
            }
        }

        /// <summary>
        /// Start accepting connections from clients to this server
        /// </summary>
        public void Start()
        {
            lock (m_Lock)
            {
                // A second call while running does nothing.
                if (m_Stopped)
                {
                    Log.Write(LogMessageSeverity.Information, LogCategory, "Starting Agent / Analyst proxy", "Agent Port: {0}\r\nAnalyst Port: {1}\r\nEncryption: {2}",
                              AgentPort, ClientPort, UseSsl);

                    if (UseSsl)
                    {
                        // Loading happens before anything is started, so a bad thumbprint throws
                        // out of Start while m_Stopped is still true and nothing has been opened
                        // yet.
                        m_ServerCertificate = LoadSslCertificate(CertificateName);
                    }

                    m_Stopped = false;
                    m_Metrics.ConnectedAgentsCount(0);
                    m_Metrics.ConnectedClientsCount(0);
                    m_Metrics.PendingSocketsCount(0);

                    m_CancellationTokenSource = new CancellationTokenSource();
                    if (m_LiveSessionUpdates.IsAddingCompleted)
                    {
                        m_LiveSessionUpdates = new BlockingCollection<AgentUpdate>(MaxQueuedUpdates);
                    }
                    // LongRunning gives the notifier its own thread, because
                    // GetConsumingEnumerable blocks for the life of the server.
                    m_LiveSessionUpdateTask = new Task(AsyncNotifyAnalyst, m_CancellationTokenSource.Token, TaskCreationOptions.LongRunning);
                    m_LiveSessionUpdateTask.Start();

                    m_AgentListener = new TcpListener(BoundAddresses, AgentPort);
                    m_AgentListener.Start();
                    // The listener is passed as the async state, and the callback ends the accept
                    // on it.
                    m_AgentListener.BeginAcceptTcpClient(AgentTcpClientConnectCallback, m_AgentListener);

                    m_AnalystListener = new TcpListener(BoundAddresses, ClientPort);
                    m_AnalystListener.Start();
                    m_AnalystListener.BeginAcceptTcpClient(AnalystTcpClientConnectCallback, m_AnalystListener);

                    // Get the actual ports we bound to and publish the discovery file - if either is configured as 0 randomly pick them
                    if (AgentPort == 0 || ClientPort == 0)
                    {
                        // The discovery file is only needed when at least one port was chosen by
                        // the operating system. Fixed ports are assumed to be known to clients
                        // already.
                        PublishDiscoveryFile((IPEndPoint)m_AgentListener.LocalEndpoint, (IPEndPoint)m_AnalystListener.LocalEndpoint);
                    }

                    // Start the periodic cleanup timer
                    m_CleanupTimer = new Timer(OnCleanupTimer, null, CleanupTimerInterval, CleanupTimerInterval);
                }
            }
        }

        /// <summary>
        /// Returns true if the server is currently running, otherwise returns false
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return !m_Stopped;
            }
        }

        /// <summary>
        /// Stop listening for clients and remove all current clients
        /// </summary>
        public void Stop()
        {
            lock (m_Lock)
            {
                if (m_Stopped)
                {
                    return;
                }

                Log.Write(LogMessageSeverity.Information, LogCategory, "Stopping Agent / Analyst proxy", "All existing connections will be dropped.");
                
                m_Stopped = true;

                // Shut down any periodic timer
                if (m_CleanupTimer != null)
                {
                    // The timer is stopped first so that a sweep does not run against collections
                    // that are being torn down.
                    m_CleanupTimer.SafeDispose();
                }

                UnpublishDiscoveryFile();

                // CompleteAdding ends GetConsumingEnumerable once the queue drains. The
                // cancellation below ends it immediately, even if items are still queued.
                m_LiveSessionUpdates.CompleteAdding();


                if (m_CancellationTokenSource != null)
                {
                    m_CancellationTokenSource.Cancel();
                }
                
                if (m_LiveSessionUpdateTask != null)
                {
                    // Waits at most 1,000 ms for the notifier to exit. It is disposed afterwards
                    // either way. The wait handle does not throw when the cancellation above came
                    // before the notifier started, and so canceled the task itself.
                    ((IAsyncResult)m_LiveSessionUpdateTask).AsyncWaitHandle.WaitOne(1000); // give it a few seconds to exit
                    m_LiveSessionUpdateTask.SafeDispose();
                    m_LiveSessionUpdateTask = null;
                }

                // we have to dispose by hand
                if (m_CancellationTokenSource != null)
                {
                    m_CancellationTokenSource.SafeDispose();
                    m_CancellationTokenSource = null;
                }


                if (m_AgentListener != null)
                {
                    // Stopping the listeners completes their pending accepts. Because m_Stopped is
                    // already true, the callbacks return without starting another accept.
                    m_AgentListener.Stop();
                    m_AgentListener = null;
                }

                if (m_AnalystListener != null)
                {
                    m_AnalystListener.Stop();
                    m_AnalystListener = null;
                }

                // Close any conversations in progress
                foreach (NetworkConversation conversation in (new List<NetworkConversation>(m_Conversations.Values)))
                {
                    conversation.Close(); // automatically removes from the conversation list on close event
                }

                m_Conversations.Clear();

                // Close any existing proxies
                List<NetworkSocketProxy> proxies = new List<NetworkSocketProxy>();
                proxies.AddRange(m_ConnectedProxies);
                foreach (LinkedList<NetworkAgentProxy> pendingAgentList in m_PendingAgents.Values)
                {
                    foreach (NetworkAgentProxy agentProxy in pendingAgentList)
                    {
                        proxies.Add(agentProxy);
                    }
                }

                foreach (LinkedList<NetworkAnalystProxy> pendingAnalystList in m_PendingAnalysts.Values)
                {
                    foreach (NetworkAnalystProxy analystProxy in pendingAnalystList)
                    {
                        proxies.Add(analystProxy);
                    }
                }

                foreach (NetworkAnalystProxy analystProxy in m_ActiveAnalysts.Values)
                {
                    proxies.Add(analystProxy);
                }

                foreach (NetworkAgentProxy agentProxy in m_ActiveAgents.Values)
                {
                    proxies.Add(agentProxy);
                }

                // Now dispose of everything
                foreach (NetworkSocketProxy proxy in proxies)
                {
                    // Closing runs the Closed handlers, which re-enter this object. They take
                    // m_Lock again, which works because Monitor locks are reentrant on the same
                    // thread.
                    proxy.Close(); // the close will take it off the relevant lists automatically                
                }

                // Clean up
                m_ConnectedProxies.Clear();
                m_PendingAgents.Clear();
                m_PendingAnalysts.Clear();
                m_ActiveAnalysts.Clear();
                m_ActiveAgents.Clear();
                m_Metrics.ConnectedAgentsCount(0);
                m_Metrics.ConnectedClientsCount(0);
                m_Metrics.PendingSocketsCount(0);
            }
        }

        /// <summary>
        /// Part of the IDisposable pattern, will stop the server (if running)
        /// </summary>
        public void Dispose()
        {
            // Dispose only stops the server. The instance can be started again afterwards.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The buffer manager shared by the network proxies of this server
        /// </summary>
        internal BufferManager Buffers
        {
            get
            {
                return m_BufferManager;
            }
        }

        /// <summary>
        /// Publishes the Ports we're using to the local discovery file so that Loupe clients can find us
        /// </summary>
        /// <param name="agentEndpoint"></param>
        /// <param name="analystEndpoint"></param>
        private void PublishDiscoveryFile(IPEndPoint agentEndpoint, IPEndPoint analystEndpoint)
        {
            lock (m_Lock)
            {
                // Any earlier file is closed first, which deletes it, so only one discovery file
                // exists per server.
                UnpublishDiscoveryFile();

                // Now that we know where we bound, publish the actual ports to the local directory (assuming it exists)
                string localPath = PathManager.FindBestPath(PathType.LocalConfiguration);

                // The file name is the logging session Id with a ".gpd" extension, in the local
                // configuration directory.
                string filePath = Path.Combine(localPath, String.Format("{0}.{1}", Log.SessionSummary.Id, "gpd"));
                // DeleteOnClose removes the file as soon as the stream closes or the process ends.
                // FileShare.Read lets other processes read it while this server holds it open.
                m_DiscoveryFile = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 1024, FileOptions.DeleteOnClose);
                // The instance writes the ports and process Id into the stream and is not kept.
                // The stream stays open in m_DiscoveryFile.
                new LocalServerDiscoveryFile(agentEndpoint.Port, analystEndpoint.Port, Process.GetCurrentProcess().Id, m_DiscoveryFile); // will serialize itself there
            }
        }

        /// <summary>
        /// Cleanup the discovery file
        /// </summary>
        private void UnpublishDiscoveryFile()
        {
            lock (m_Lock)
            {
                // A failure while closing is logged rather than thrown, so Stop continues with the
                // rest of its teardown.
                try
                {
                    if (m_DiscoveryFile != null)
                    {
                        m_DiscoveryFile.Close();
                        m_DiscoveryFile.Dispose();
                        m_DiscoveryFile = null;
                    }
                }
                catch (Exception ex)
                {
                    Log.RecordException(0, ex, null, LogCategory, true);
                }
            }
        }

        /// <summary>
        /// Handles shutting down network communications
        /// </summary>
        /// <param name="releaseManaged"></param>
        private void Dispose(bool releaseManaged)
        {
            // There is no finalizer-path work. Only the managed shutdown in Stop is performed.
            if (releaseManaged)
            {
                Stop();
            }
        }

        /// <summary>
        /// Thread to continually notifying analysts of agent updates as they queue up for current state.
        /// </summary>
        private void AsyncNotifyAnalyst()
        {
            try
            {
                // This snapshot is reused across updates and refreshed only when the analyst map
                // has changed, so each update takes the lock only briefly.
                List<NetworkAnalystProxy> activeAnalystList = null;
                // MinValue means no snapshot has been taken yet. The null check on the list also
                // forces the first snapshot.
                DateTimeOffset lastSuccessfulSend = DateTimeOffset.MinValue; // don't have one

                // Blocks until an update arrives. It exits when Stop cancels the token
                // (OperationCanceledException) or when adding is complete and the queue is empty.
                foreach (AgentUpdate change in m_LiveSessionUpdates.GetConsumingEnumerable(m_CancellationTokenSource.Token)) 
                {
                    try
                    {
                        // wait until we have one, then snapshot the collection
                        lock (m_Lock)
                        {
                            // A changed stamp means an analyst was added, replaced or removed
                            // since the last snapshot. The stamp is taken together with the list
                            // under the lock so the two stay consistent.
                            if (activeAnalystList == null || m_LastActiveAnalystsChange != lastSuccessfulSend)
                            {
                                activeAnalystList = m_ActiveAnalysts.Values.ToList(); // use while locked

                                // we only want the one we successfully send to to become the latest
                                lastSuccessfulSend = m_LastActiveAnalystsChange;   // and newer changes so we keep in sync.
                            }
                        }

                        // Sends are made outside m_Lock, so a slow analyst does not block
                        // registration or unregistration.
                        foreach (NetworkAnalystProxy analystProxy in activeAnalystList)
                        {
                            // Each analyst is wrapped on its own, so a failed send to one analyst
                            // is logged and the rest still receive the update.
                            try
                            {
                                switch (change.ListChangedType)
                                {
                                    case ListChangedType.ItemAdded:
                                    case ListChangedType.ItemChanged:
                                        // Whether it changed or not we just treat it as an update, it's real simple that way 
                                        analystProxy.SendSessionSummary(change.SessionHeader);
                                        break;
                                    case ListChangedType.ItemDeleted:
                                        analystProxy.SendSessionClose(change.SessionId);
                                        break;
                                    // Any other change type is logged as an error for every
                                    // analyst and is not delivered.
                                    default:
                                        throw new ArgumentOutOfRangeException("change");
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, true, LogCategory, "Unable to notify a client of an agent change due to " + ex.GetType(), "While notifying the client of the change an exception was thrown.  We will proceed to the next client.\r\nException: {0}", ex.Message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, true, LogCategory, "Unable to notify analysts of agent change due to " + ex.GetType(), "While notifying one or more analysts of the change an exception was thrown.  Some or all may not have been updated.\r\nException: {0}", ex);
                    }
                }
            }
            catch (OperationCanceledException cancelEx )
            {
                Log.Write(LogMessageSeverity.Information, LogWriteMode.Queued, cancelEx, LogCategory, "Live Monitor Server session updater exiting due to shutdown", "Received operation canceled exception, update writer thread will exit.");
            }
            catch (Exception ex)
            {
                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, true, LogCategory, "Live Monitor Server session updater failed due to " + ex.GetType(), "We aren't able to continue updating clients because of a fatal exception in our notification process.  The live monitor server has no recovery from this scenario.\r\nException: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Callback method that is the core loop of our network connection handler process
        /// </summary>
        /// <param name="result"></param>
        private void AgentTcpClientConnectCallback(IAsyncResult result)
        {
            // The flag is read without the lock. After Stop, the callback returns without calling
            // EndAcceptTcpClient or starting another accept, which ends the accept loop. So does a
            // late callback of a listener that Stop closed, when Start has since opened a new one.
            if (m_Stopped || !ReferenceEquals(result.AsyncState, m_AgentListener))
            {
                return;
            }

            TcpClient client = null;
            NetworkAgentProxy agentProxy = null;
            try
            {
                TcpListener listener = (TcpListener)result.AsyncState;
                client = listener.EndAcceptTcpClient(result);
                agentProxy = new NetworkAgentProxy(this, client);
                // Registration happens before Start, so the socket is tracked and can be swept
                // even if negotiation stalls.
                int pendingCount = RegisterSocketProxy(agentProxy);

                if (!Log.SilentMode)
                {
                    Log.Write(LogMessageSeverity.Verbose, LogCategory, "New TCP connection to Agent proxy", "This is the first stage in the connection attempt - The TCP Socket is established but the conversation hasn't started.\r\nThere are now {0:N0} sockets waiting for conversation start.\r\n{1}", pendingCount, agentProxy);
                }

                // Start negotiating bring the connection to life
                agentProxy.Start();
            }
            catch (Exception ex)
            {
                if (!Log.SilentMode)
                {
                    Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Error processing agent proxy connection attempt", "While processing a TCP Client connection attempt an exception was thrown; the attempt will be ignored.\r\nException: {0}", ex.Message);
                }

                // SafeDispose is used because either object may still be null, depending on which
                // step threw.
                agentProxy.SafeDispose();
                client.SafeDispose();
            }

            // The next accept is started even when this attempt failed, so one bad connection does
            // not stop the listener.
            m_AgentListener.BeginAcceptTcpClient(AgentTcpClientConnectCallback, m_AgentListener);
        }

        /// <summary>
        /// Callback method that is the core loop of our network connection handler process
        /// </summary>
        /// <param name="result"></param>
        private void AnalystTcpClientConnectCallback(IAsyncResult result)
        {
            // Same stop check as the agent callback. Returning here ends the analyst accept loop.
            if (m_Stopped || !ReferenceEquals(result.AsyncState, m_AnalystListener))
            {
                return;
            }

            TcpClient client = null;
            NetworkAnalystProxy clientProxy = null;
            try
            {
                TcpListener listener = (TcpListener)result.AsyncState;
                client = listener.EndAcceptTcpClient(result);
                clientProxy = new NetworkAnalystProxy(this, client);
                // Registered before Start so a stalled negotiation is still visible to the cleanup
                // sweep.
                int pendingCount = RegisterSocketProxy(clientProxy);
                
                if (!Log.SilentMode)
                {
                    Log.Write(LogMessageSeverity.Verbose, LogCategory, "New TCP connection to Analyst proxy", "This is the first stage in the connection attempt - The TCP Socket is established but the conversation hasn't started.\r\nThere are now {0:N0} sockets waiting for conversation start.\r\n{1}", pendingCount, clientProxy);
                }

                // Start negotiating bring the connection to life
                clientProxy.Start();
            }
            catch (Exception ex)
            {
                if (!Log.SilentMode)
                {
                    Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Error processing analyst proxy connection attempt", "While processing a TCP Client connection attempt an exception was thrown; the attempt will be ignored.\r\nException: {0}", ex.Message);
                }

                // Either object may still be null, depending on which step threw.
                clientProxy.SafeDispose();
                client.SafeDispose();
            }

            // The next accept is started whether or not this connection succeeded.
            m_AnalystListener.BeginAcceptTcpClient(AnalystTcpClientConnectCallback, m_AnalystListener);
        }

        /// <summary>
        /// Registers a new socket proxy
        /// </summary>
        /// <param name="socketProxy"></param>
        private int RegisterSocketProxy(NetworkSocketProxy socketProxy)
        {
            lock (m_Lock)
            {
                // This handler removes the proxy from the pending list if its socket closes before
                // it is promoted. UnregisterSocketProxy detaches it again.
                socketProxy.Closed += SocketProxy_Closed;
                m_ConnectedProxies.Add(socketProxy);
                // The count is the number of sockets that are accepted but have no role yet.
                m_Metrics.PendingSocketsCount(m_ConnectedProxies.Count);

                // The count is read inside the lock so it matches the list after the add.
                return m_ConnectedProxies.Count;
            }
        }

        /// <summary>
        /// Remove tracking for a proxy that has closed
        /// </summary>
        /// <param name="socketProxy"></param>
        /// <returns>The remaining number of socket proxies (not necessarily agent/analyst proxies)</returns>
        private int UnregisterSocketProxy(NetworkSocketProxy socketProxy)
        {
            lock (m_Lock)
            {
                // The handler is detached so a later close of a promoted proxy does not touch the
                // pending list again.
                socketProxy.Closed -= SocketProxy_Closed;
                // Removing a proxy that is not in the list is harmless, which lets this run from
                // both the Closed handler and promotion.
                m_ConnectedProxies.Remove(socketProxy);
                m_Metrics.PendingSocketsCount(m_ConnectedProxies.Count);
                return m_ConnectedProxies.Count;
            }
        }

        /// <summary>
        /// Starts a new proxy session - has to be called within the lock BEFORE calling Start() - which should be delayed until it can be registered
        /// </summary>
        /// <param name="analystProxy"></param>
        /// <param name="agentProxy"></param>
        /// <returns></returns>
        private void StartProxySession(NetworkAnalystProxy analystProxy, NetworkAgentProxy agentProxy)
        {
            // The caller must not hold m_Lock across the Start call, so the lock is taken here only
            // to add the conversation to m_Conversations.
            Log.Write(LogMessageSeverity.Verbose, LogCategory, "Starting new Live View proxy session", "We've matched an Analyst and an Agent together, we'll start a new conversation.\r\n{0}\r\n{1}", 
                      analystProxy, agentProxy);

            try
            {
                // Conversation and channel share the analyst's ChannelId, which is the same key
                // used to pair the two proxies.
                NetworkConversation conversation = new NetworkLiveViewConversation(agentProxy, analystProxy, analystProxy.ChannelId);
                // The conversation is started before it is recorded. If Start throws, it is never
                // added and both proxies stay as they are.
                conversation.Start();

                lock (m_Lock)
                {
                    m_Conversations.TryAdd(conversation.Id, conversation);
                }

                // Either end closing closes both, so the analyst's end closing ends the conversation.
                analystProxy.Closed += (sender, e) => { NetworkConversation closed; m_Conversations.TryRemove(conversation.Id, out closed); };
            }
            catch (Exception ex)
            {
                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, "Failed to start conversation", "While attempting to start a proxy session an exception was thrown.  The conversation will be abandoned.\r\n{0}\r\n{1}\r\nException: {2}", analystProxy, agentProxy, ex.Message);
            }
        }

        /// <summary>
        /// Returns the match for the proxy being matched, or queues the source proxy for a later match.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TCompanion"></typeparam>
        /// <param name="key"></param>
        /// <param name="proxy"></param>
        /// <param name="pendingProxies"></param>
        /// <param name="pendingCompanionProxies"></param>
        /// <returns></returns>
        private TCompanion MatchOrQueueProxy<T, TCompanion>(Guid key, T proxy, IDictionary<Guid, LinkedList<T>> pendingProxies, IDictionary<Guid, LinkedList<TCompanion>> pendingCompanionProxies)
            where T : NetworkSocketProxy
            where TCompanion : NetworkSocketProxy
        {
            // Pairs live view channels by key. If the other side has a channel waiting, the oldest
            // one is taken (first in, first out). Otherwise this proxy is queued under the key.
            lock (m_Lock)
            {
                TCompanion companionProxy = null;
                LinkedList<TCompanion> companionProxies;

                if (pendingCompanionProxies.TryGetValue(key, out companionProxies))
                {
                    // Lists in the map are never empty, because empty lists are removed below, so
                    // First is never null here.
                    companionProxy = companionProxies.First.Value;
                    // Once matched, the companion no longer belongs to the pending queue, so its
                    // pending-close handler is detached.
                    companionProxy.Closed -= PendingProxy_Closed; // don't need this callback anymore
                    companionProxies.RemoveFirst();

                    if (companionProxies.Count == 0)
                    {
                        // The key is dropped once its list is empty, so TryGetValue succeeding
                        // always means a companion is available.
                        pendingCompanionProxies.Remove(key);
                    }
                }
                else
                {
                    LinkedList<T> proxies;

                    if (!pendingProxies.TryGetValue(key, out proxies))
                    {
                        proxies = new LinkedList<T>();
                        pendingProxies.Add(key, proxies);
                    }

                    proxies.AddLast(proxy);
                    // If the queued proxy closes before a match arrives, PendingProxy_Closed
                    // removes it from the queue.
                    proxy.Closed += PendingProxy_Closed;
                }

                // In both the matched and the queued case, the proxy leaves the pending socket
                // list, so the stale sweep no longer closes queued live view channels.
                int pendingSockets = UnregisterSocketProxy(proxy);
                Log.Write(LogMessageSeverity.Verbose, LogCategory, "Removing pending TCP Connection to Proxy", "We have matched it with a companion client or queued it for the companion conversation to start.\r\nThere are now {0:N0} sockets waiting for conversation start.\r\n{1}", pendingSockets, proxy);

                // Returns null when the proxy was queued. The caller then either waits or asks the
                // agent for a channel.
                return companionProxy;
            }
        }

        /// <summary>
        /// Removes a queued live view proxy and drops its key once the list is empty. Does nothing
        /// if the key is absent. The pending-close handler is detached in every case.
        /// </summary>
        private void UnregisterQueuedLiveViewProxy<T>(Guid key, T proxy, IDictionary<Guid, LinkedList<T>> pendingProxies)
            where T : NetworkSocketProxy
        {
            lock (m_Lock)
            {
                LinkedList<T> proxies;

                if (pendingProxies.TryGetValue(key, out proxies))
                {
                    // LinkedList.Remove returns false when the proxy is not in the list, so
                    // calling this twice is harmless.
                    proxies.Remove(proxy);

                    if (proxies.Count == 0)
                    {
                        pendingProxies.Remove(key);
                    }
                }

                proxy.Closed -= PendingProxy_Closed;
            }
        }

        /// <summary>
        /// Loads the specified certificate from the local machine certificate store
        /// </summary>
        /// <param name="certThumbprint"></param>
        /// <returns></returns>
        public static X509Certificate2 LoadSslCertificate(string certThumbprint)
        {
            // Null or empty is rejected before the store is opened.
            if (string.IsNullOrEmpty(certThumbprint))
            {
                throw new InvalidOperationException("There is no certificate configured for SSL and encryption has been enabled.");
            }

            X509Store store;

            // Only the local machine store is searched. Its default store name is used.
            store = new X509Store(StoreLocation.LocalMachine);

            try
            {
                X509Certificate2 cert = null;

                Log.Write(LogMessageSeverity.Verbose, LogCategory, "Opening local machine certificate store to load Ssl certificate for proxy", "Certificate Thumbprint: {0}", certThumbprint);
                // OpenExistingOnly makes Open fail instead of creating a store that does not
                // exist.
                store.Open(OpenFlags.OpenExistingOnly);

                // The last argument, true, returns only certificates that pass validation. An
                // expired or untrusted certificate counts as not found.
                X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindByThumbprint, certThumbprint, true);

                // Exactly one match is required. Zero matches and more than one match both leave
                // cert null, which leads to the throw below.
                if (certs.Count == 0)
                {
                    Log.Write(LogMessageSeverity.Error, LogCategory, "No certificate could be found in the local machine store", "Certificate Thumbprint: {0}", certThumbprint);
                }
                else if (certs.Count > 1) // not likely but possible I suppose
                {
                    Log.Write(LogMessageSeverity.Warning, LogCategory, "More than one certificate was found in the local machine store matching the identifier.", "This may cause errors generating secure sessions if the wrong certificate was selected.\r\nCertificate Thumbprint: {0}", certThumbprint);
                }
                else
                {
                    cert = certs[0];
                    // A certificate without its private key cannot be used by the server side of a
                    // TLS handshake, so it is rejected.
                    if (cert.HasPrivateKey == false)
                    {
                        Log.Write(LogMessageSeverity.Error, LogCategory, "The specified Ssl certificate is missing its private key and can't be used", "The private key is required to perform encryption and couldn't be found in the local machine store.  You may need to reimport the certificate from the original source including the private key.\r\nCertificate Thumbprint: {0}", certThumbprint);
                        cert = null; // doesn't count - useless without the private key
                    }
                    else
                    {
                        // Report details about the certificate
                        Log.Write(LogMessageSeverity.Verbose, LogCategory, "Ssl Certificate loaded and verified", "Certificate Thumbprint: {0}\r\nFriendly Name: {1}\r\nSubject: {2}\r\nValid From: {3}\r\nValid To: {4}", certThumbprint, cert.FriendlyName, cert.SubjectName, cert.NotBefore, cert.NotAfter);
                    }
                }

                if (cert == null)
                {
                    throw new ArgumentOutOfRangeException("certThumbprint", "No valid certificate could be found with the specified thumbprint in the local machine store");
                }

                return cert;
            }
            finally
            {
                // The store is closed on every path, including the throws above.
                store.Close();
            }
        }

        /// <summary>
        /// Registers an agent proxy with our server - actually starting the session
        /// </summary>
        /// <param name="agentProxy"></param>
        internal void RegisterAgent(NetworkAgentProxy agentProxy)
        {
            Log.Write(LogMessageSeverity.Information, LogCategory, "Registering Agent due to control channel open", "{0}", agentProxy);
            NetworkAgentProxy original;
            int pendingSockets;

            lock (m_Lock)
            {
                // Ensure that there's never an old one, we simply must use the latest version because things like ports could actually be changing if an Agent reconnects.
                if (m_ActiveAgents.TryGetValue(agentProxy.SessionId, out original))
                {
                    if (!ReferenceEquals(original, agentProxy)) // avoid re-adding the same object, that means there's a bug in the code somewhere
                    {
                        m_ActiveAgents[agentProxy.SessionId] = agentProxy;
                    }
                    else
                    {
                        // Setting original to null skips the close step below for a proxy that is
                        // registering itself again.
                        original = null; // don't close the one we're closing
                    }
                }
                else
                {
                    m_ActiveAgents.Add(agentProxy.SessionId, agentProxy);
                }

                // Keep track and auto-update if the agent connection closes            
                agentProxy.Closed += CommandProxy_Closed;

                // Remove us from the list of proxies we're tracking, this one has been matched up
                pendingSockets = UnregisterSocketProxy(agentProxy);
                Log.Write(LogMessageSeverity.Verbose, LogCategory, "Removing pending TCP Connection to Proxy", "We registered it as an agent connection due to control channel open.\r\nThere are now {0:N0} sockets waiting for conversation start.\r\n{1}", pendingSockets, agentProxy);

                m_Metrics.ConnectedAgentsCount(m_ActiveAgents.Count);
            }
            // The old proxy is closed outside m_Lock, because its Closed handlers could otherwise
            // run inside the lock.
            if( original != null )
            {
                Log.Write(LogMessageSeverity.Information, LogCategory, "Closing obsolete Agent control channel proxy", "While registering a new proxy an existing one was detected with the same Id.  We will assume the new one is a replacement for the old due to a network connectivity issue.\r\nNew Channel:\r\n{0}", agentProxy);

                try
                {
                    // Detaching first keeps UnregisterAgent from running for the replaced proxy.
                    // If it ran, it would remove the new entry under the same SessionId.
                    original.Closed -= CommandProxy_Closed;
                    original.Close();
                    original.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, "Failed to clean up obsolete agent proxy", "While closing and disposing an agent proxy an exception was thrown.  Resources may not be cleaned up in a timely manner.\r\nException: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Sets the most deeply current information about our agent that we have - updating it with anything newer we have from our latest command
        /// </summary>
        /// <param name="agentProxy"></param>
        /// <param name="header"></param>
        internal void UpdateAgent(NetworkAgentProxy agentProxy, SessionHeaderMessage header) // provisional very simple first version.
        {
            LiveSession activeSession;
            // The lookup and the add below run under two separate locks, so two headers for the
            // same session can race. The catch below handles a duplicate add.
            lock (m_ActiveSessions)
            {
                TryGetLiveSession(m_ActiveSessions, agentProxy.SessionId, out activeSession);
            }

            if (activeSession == null)
            {
                // A LiveSession is created from the first header seen for the session. Adding it
                // raises ItemAdded, which queues a summary for analysts.
                activeSession = new LiveSession(header.SessionHeader); 

                // ITEMS ADDED TO SYNCBINDINGLIST ARE SAFE IF WRITING VIA A BACKGROUND THREAD BECAUSE WE MARSHAL TO THE UI THREAD CORRECTLY
                try
                {
                    lock (m_ActiveSessions)
                    {
                        m_ActiveSessions.Add(activeSession);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(LogMessageSeverity.Information, LogWriteMode.Queued, ex, LogCategory, "Unable to add a new session to the active sessions list, likey because it was already added in a race condition", "To prevent deadlocks we add items to the event collection outside of the lock so it's possible a race condition could lead to a double add.\r\nException: {0}", ex.Message);
                }
            }
            else
            {
                // Updating an existing session raises ItemChanged on the list, which queues the
                // new header for analysts.
                activeSession.Update(header.SessionHeader); // will raise an event
            }
        }

        /// <summary>
        /// Sets the most deeply current clock drift information for our agent
        /// </summary>
        /// <param name="agentProxy"></param>
        /// <param name="clockDrift"></param>
        internal void UpdateAgentDrift(NetworkAgentProxy agentProxy, ClockDriftMessage clockDrift) // provisional very simple first version.
        {
            LiveSession activeSession;
            lock (m_ActiveSessions)
            {
                // Lookup only. A drift message that arrives before the session header is dropped.
                TryGetLiveSession(m_ActiveSessions, agentProxy.SessionId, out activeSession);
            }

            // DO NOT CREATE A NEW SESSION if we don't find one - wait for the session to start instead - it will start later in the Agent, it just lost the race!
            if (activeSession != null)
            {
                // Raises ItemChanged, so analysts receive the whole header again, not only the
                // drift.
                activeSession.Update(clockDrift); // will raise an event
            }
        }

        /// <summary>
        /// Registers an agent's channel from Live View's perspective
        /// </summary>
        /// <param name="agentProxy"></param>
        internal void RegisterAgentLiveView(NetworkAgentProxy agentProxy)
        {
            Log.Write(LogMessageSeverity.Information, LogCategory, "Registering Agent Live View channel", "{0}", agentProxy);
            // Keyed by ChannelId, so an agent channel pairs only with an analyst channel that was
            // started for the same channel.
            NetworkAnalystProxy companionProxy = MatchOrQueueProxy(agentProxy.ChannelId, agentProxy, m_PendingAgents, m_PendingAnalysts);

            if (companionProxy != null)
            {
                // The analyst argument comes first because it is the conversation's destination
                // and supplies the ChannelId.
                StartProxySession(companionProxy, agentProxy);
            }
        }

        /// <summary>
        /// Registers an analyst's channel from Live View's perspective, asking the agent for a new channel if none is waiting
        /// </summary>
        /// <param name="analystProxy"></param>
        /// <param name="startMessage"></param>
        internal void RegisterAnalystLiveView(NetworkAnalystProxy analystProxy, LiveViewStartCommandMessage startMessage)
        {
            Log.Write(LogMessageSeverity.Information, LogCategory, "Registering Analyst Live View channel", "{0}", analystProxy);
            // Queues the analyst channel if no agent channel with the same ChannelId is waiting.
            // The analyst stays queued after the request below.
            NetworkAgentProxy companionProxy = MatchOrQueueProxy(analystProxy.ChannelId, analystProxy, m_PendingAnalysts, m_PendingAgents);

            if (companionProxy != null)
            {
                StartProxySession(analystProxy, companionProxy);
                return;
            }

            // No waiting agent channel, see if the agent itself is connected so we can ask it for one
            lock (m_Lock)
            {
                // The control-channel map is keyed by SessionId, not ChannelId.
                m_ActiveAgents.TryGetValue(analystProxy.SessionId, out companionProxy);
            }

            if (companionProxy != null)
            {
                Log.Write(LogMessageSeverity.Verbose, LogCategory, "Requesting new Live View channel from Agent", "Because no existing unused channel to the requested agent could be found a request to start a new channel will be sent to the agent.\r\n{0}", analystProxy);
                // The analyst's own start message is forwarded to the agent, which should answer
                // by opening a live view channel with the matching ChannelId.
                companionProxy.Write(startMessage);
                return;
            }

            // The analyst was already queued in MatchOrQueueProxy. Closing it fires
            // PendingProxy_Closed, which removes it from the queue.
            Log.Write(LogMessageSeverity.Warning, LogCategory, "Analyst Live View channel is requesting an agent that doesn't have a control channel open", "This most likely means the analyst had a stale session id.\r\n{0}", analystProxy);
            analystProxy.Write(new SessionClosedMessage(analystProxy.SessionId));
            analystProxy.Close();
        }

        /// <summary>
        /// Registers an analyst control channel keyed by RepositoryId. A newer proxy for the same
        /// repository replaces and closes the older one, and any change moves the stamp so the
        /// notifier refreshes its snapshot.
        /// </summary>
        internal void RegisterAnalyst(NetworkAnalystProxy analystProxy)
        {
            Log.Write(LogMessageSeverity.Information, LogCategory, "Registering Analyst due to control channel open", "{0}", analystProxy);
            NetworkAnalystProxy original;
            int pendingSockets;

            lock (m_Lock)
            {
                // Ensure that there's never an old one, we simply must use the latest version because a new one may be from a reconnection and thus have new ports etc.
                if (m_ActiveAnalysts.TryGetValue(analystProxy.RepositoryId, out original))
                {
                    if (!ReferenceEquals(original, analystProxy)) // avoid re-adding the same object, that means there's a bug in the code somewhere
                    {
                        // Replacing a proxy counts as a change, because the notifier's snapshot
                        // would otherwise keep sending to the old proxy.
                        m_ActiveAnalysts[analystProxy.RepositoryId] = analystProxy;

                        // this is our change identity or count - because we're initializing we MUST update the UI snapshot of current analysts (not missing one)
                        m_LastActiveAnalystsChange = DateTimeOffset.Now;
                    }
                    else
                    {
                        original = null; // don't close the one we're closing
                    }
                }
                else
                {
                    m_ActiveAnalysts.Add(analystProxy.RepositoryId, analystProxy);

                    // this is our change identity or count - because we're initializing we MUST update the UI snapshot of current analysts (not missing one)
                    m_LastActiveAnalystsChange = DateTimeOffset.Now;
                }

                // Keep track and auto-update if the analyst connection closes            
                analystProxy.Closed += CommandProxy_Closed;

                // Remove us from the list of proxies we're tracking, this one has been matched up
                pendingSockets = UnregisterSocketProxy(analystProxy);

                Log.Write(LogMessageSeverity.Verbose, LogCategory, "Removing pending TCP Connection to Proxy", "We registered it as an Analyst connection due to control channel open.\r\nThere are now {0:N0} sockets waiting for conversation start.\r\n{1}", pendingSockets, analystProxy);

                m_Metrics.ConnectedClientsCount(m_ActiveAnalysts.Count);
            }

            // Closed outside m_Lock, for the same reason as in RegisterAgent.
            if (original != null)
            {
                Log.Write(LogMessageSeverity.Information, LogCategory, "Closing obsolete Analyst control channel proxy", "While registering a new proxy an existing one was detected with the same Id.  We will assume the new one is a replacement for the old due to a network connectivity issue.\r\nNew Channel:\r\n{0}", analystProxy);

                try
                {
                    // Detached first so UnregisterAnalyst does not remove the replacement
                    // registered under the same RepositoryId.
                    original.Closed -= CommandProxy_Closed;
                    original.Close();
                    original.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, "Failed to clean up obsolete agent proxy", "While closing and disposing an agent proxy an exception was thrown.  Resources may not be cleaned up in a timely manner.\r\nException: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Unregisters an agent when it's control channel proxy closes or errors
        /// </summary>
        /// <param name="agentProxy"></param>
        internal void UnregisterAgent(NetworkAgentProxy agentProxy)
        {
            Log.Write(LogMessageSeverity.Information, LogCategory, "Unregistering Agent due to control channel close", "{0}", agentProxy);

            List<NetworkConversation> conversationList = new List<NetworkConversation>();

            lock (m_Lock)
            {
                // If we have this one registered (and not an obsolete replacement for it), remove it
                if (m_ActiveAgents.ContainsValue(agentProxy))
                {
                    m_ActiveAgents.Remove(agentProxy.SessionId);

                    // ITEMS REMOVED FROM A SYNCBINDINGLIST ARE SAFE IF WRITING VIA A BACKGROUND THREAD BECAUSE WE MARSHAL TO THE UI THREAD CORRECTLY
                    lock (m_ActiveSessions)
                    {
                        // The session is removed under the list's own lock, nested inside m_Lock.
                        // Other code that takes both locks must take them in this order.
                        Remove(m_ActiveSessions, agentProxy.SessionId); 
                    }

                    // we queue this up because we don't wait until other analysts are already notified -we have the situation handled more efficiently
                    m_LiveSessionUpdates.TryAdd(new AgentUpdate(ListChangedType.ItemDeleted, agentProxy.SessionId, null), 1000);

                    foreach (NetworkConversation conversation in m_Conversations.Values)
                    {
                        NetworkAgentProxy conversationAgentProxy = conversation.Source as NetworkAgentProxy;

                        // Conversations are matched by SessionId, so any conversation for this
                        // session is closed, not only those using this exact proxy.
                        if (conversationAgentProxy != null && conversationAgentProxy.SessionId == agentProxy.SessionId)
                        {
                            conversationList.Add(conversation);
                        }
                    }

                    m_Metrics.ConnectedAgentsCount(m_ActiveAgents.Count);
                }

                agentProxy.Closed -= CommandProxy_Closed;
            }

            // Close any conversations that depended on this agent
            foreach (NetworkConversation conversation in conversationList)
            {
                try
                {
                    Log.Write(LogMessageSeverity.Information, LogCategory, "Closing conversation because agent is shutting down", "{0}", conversation);
                    conversation.Close(); // this will cause us to dispose of the resources including the conversation
                }
                catch (Exception ex)
                {
                    Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Unable to cleanly close conversation", "While attempting to cleanly close a conversation an exception was thrown.  If this is a network error it can be ignored.\r\nException: {0}", ex.Message);
                }
            }
            
        }

        /// <summary>
        /// Unregisters an agent's channel from Live View's perspective
        /// </summary>
        /// <param name="agentProxy"></param>
        internal void UnregisterLiveViewAgent(NetworkAgentProxy agentProxy)
        {
            // Queues are keyed by ChannelId in MatchOrQueueProxy, so the same key is used here.
            UnregisterQueuedLiveViewProxy(agentProxy.ChannelId, agentProxy, m_PendingAgents);
        }

        /// <summary>
        /// Unregisters an analyst when it's control channel proxy closes or errors
        /// </summary>
        /// <param name="analystProxy"></param>
        internal void UnregisterAnalyst(NetworkAnalystProxy analystProxy)
        {
            Log.Write(LogMessageSeverity.Information, LogCategory, "Unregistering Analyst due to control channel close", "{0}", analystProxy);

            List<NetworkConversation> conversationList = new List<NetworkConversation>();

            lock (m_Lock)
            {
                // If we have this one registered (and not an obsolete replacement for it), remove it
                if (m_ActiveAnalysts.ContainsValue(analystProxy))
                {
                    m_ActiveAnalysts.Remove(analystProxy.RepositoryId);
                    // Moving the stamp makes the notifier drop this analyst from its next
                    // snapshot.
                    m_LastActiveAnalystsChange = DateTimeOffset.Now;

                    foreach (NetworkConversation conversation in m_Conversations.Values)
                    {
                        NetworkAnalystProxy conversationAnalystProxy = conversation.Destination as NetworkAnalystProxy;
                        
                        // Conversations are matched by RepositoryId, so every live view for that
                        // repository is closed.
                        if (conversationAnalystProxy != null && conversationAnalystProxy.RepositoryId == analystProxy.RepositoryId)
                        {
                            conversationList.Add(conversation);
                        }
                    }

                    m_Metrics.ConnectedClientsCount(m_ActiveAnalysts.Count);
                }

                analystProxy.Closed -= CommandProxy_Closed;
            }
            
            // Close any conversations that depended on this analyst
            foreach (NetworkConversation conversation in conversationList)
            {
                try
                {
                    Log.Write(LogMessageSeverity.Information, LogCategory, "Closing conversation because analyst is shutting down", "{0}", conversation);
                    conversation.Close(); // this will cause us to dispose of the resources including the conversation
                }
                catch (Exception ex)
                {
                    Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Unable to cleanly close conversation", "While attempting to cleanly close a conversation an exception was thrown.  If this is a network error it can be ignored.\r\nException: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Unregisters an analyst's channel from Live View's perspective
        /// </summary>
        /// <param name="analystProxy"></param>
        internal void UnregisterLiveViewAnalyst(NetworkAnalystProxy analystProxy)
        {
            // The queue is keyed by ChannelId, so the same key is used here.
            UnregisterQueuedLiveViewProxy(analystProxy.ChannelId, analystProxy, m_PendingAnalysts);

        }

        /// <summary>
        /// Returns true if a specific session matching this event is open
        /// </summary>
        /// <param name="sessions"></param>
        /// <param name="sessionId"></param>
        /// <param name="item"></param>
        private bool TryGetLiveSession(BindingList<LiveSession> sessions, Guid sessionId, out LiveSession item)
        {
            // There is no early exit. If several sessions share the Id, the last one in the list
            // is returned.
            item = null;

            foreach (LiveSession session in sessions)
            {
                if (session.Id == sessionId)
                {
                    item = session;
                }
            }

            // The caller must hold the lock on the list, because it is enumerated here.
            return item != null;
        }

        /// <summary>
        /// If a specific session matching this event is open, closes it and clears it out of the list
        /// </summary>
        /// <param name="sessions"></param>
        /// <param name="sessionId"></param>
        private void Remove(BindingList<LiveSession> sessions, Guid sessionId)
        {
            // -1 means not found. An unknown Id does nothing.
            int index = -1;

            for (int i = 0; i < sessions.Count; i++)
            {
                LiveSession session = sessions[i];

                if (session.Id == sessionId)
                {
                    // The last match wins, as in TryGetLiveSession, so at most one entry is
                    // removed per call.
                    index = i;
                }
            }

            if (index >= 0)
            {
                sessions.RemoveAt(index);
            }
        }

        /// <summary>
        /// Handles changes to the list of sessions
        /// </summary>
        private void ActiveSessions_ListChanged(object sender, ListChangedEventArgs e)
        {
            switch (e.ListChangedType)
            {
                case ListChangedType.Reset:
                    break;
                    
                // Added and changed items both enqueue the current header.
                case ListChangedType.ItemAdded: // this occurs twice - the first when the agent is added and a second time when its session header updates
                case ListChangedType.ItemChanged:
                    LiveSession activeSession;
                    lock (m_ActiveSessions)
                    {
                        // The index from the event is read under the list lock. It is valid only
                        // if no other change has happened since the event was raised.
                        activeSession = m_ActiveSessions[e.NewIndex];  // wait until we're in the UI thread before grabbing lock - we can't unlock until we've safely found the session
                    }
                    // queue it up - it'll be processed later as a copy of the item so we don't have to worry about the item changing as we go through the queue.
                    m_LiveSessionUpdates.TryAdd(new AgentUpdate(e.ListChangedType, activeSession.Id, activeSession.SessionHeaderMessage), 500, m_CancellationTokenSource.Token);
                    break;

                // Deletions are queued by UnregisterAgent instead, which has the session Id. This
                // event carries only a stale index.
                case ListChangedType.ItemDeleted:
                    // handled elsewhere in the UnregisterAgent method where we have the info we really want - which isn't known if we get deletion from the epic list
                    break;
            }
        }

        /// <summary>
        /// Handles notification of the expansion of system network buffers for reporting purposes
        /// </summary>
        private void BufferManager_BufferExpanded(object sender, BufferSizeEventArgs e)
        {
            if (!Log.SilentMode)
            {
                Log.Write(LogMessageSeverity.Verbose, LogCategory, "Server buffer collection is expanding", "New size: {0:N0} Buffers, {1:N0} total bytes", e.BufferCount, e.TotalBufferSize);

                // The metrics update sits inside the silent-mode check, so buffer growth is not
                // recorded while logging is silent.
                m_Metrics.BufferManagerSize(e.BufferCount, e.TotalBufferSize);
            }
        }

        /// <summary>
        /// The analyst or agent proxy closed - take appropriate cleanup action
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CommandProxy_Closed(object sender, EventArgs e)
        {
            // One handler serves both control channel types. The type of the sender decides which
            // unregister path runs.
            NetworkAgentProxy agentProxy = sender as NetworkAgentProxy;

            if (agentProxy != null)
            {
                UnregisterAgent(agentProxy);
            }

            NetworkAnalystProxy analystProxy = sender as NetworkAnalystProxy;

            if (analystProxy != null)
            {
                UnregisterAnalyst(analystProxy);
            }
        }

        /// <summary>
        /// The agent or analyst proxy closed before the connection was registered it seems.   Take appropriate cleanup action
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PendingProxy_Closed(object sender, EventArgs e)
        {
            // One handler serves both queued live view channel types. It is detached once a proxy
            // is matched.
            NetworkAgentProxy agentProxy = sender as NetworkAgentProxy;

            if (agentProxy != null)
            {
                UnregisterLiveViewAgent(agentProxy);
            }

            NetworkAnalystProxy analystProxy = sender as NetworkAnalystProxy;

            if (analystProxy != null)
            {
                UnregisterLiveViewAnalyst(analystProxy);
            }
        }

        /// <summary>
        /// The pre-registration proxy closed - take appropriate cleanup action  (Note this callback should be removed once we remove the client from this list!  It's not common but it can happen.)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SocketProxy_Closed(object sender, EventArgs e)
        {
            // Only proxies registered through RegisterSocketProxy attach this handler, so the
            // sender is always a NetworkSocketProxy.
            NetworkSocketProxy socketProxy = (NetworkSocketProxy)sender;
            int pendingSockets = UnregisterSocketProxy(socketProxy);
            Log.Write(LogMessageSeverity.Verbose, LogCategory, "Removing pending TCP Connection to Proxy", "A network socket was closed before it could start the protocol and be part of a conversation.\r\nThere are now {0:N0} sockets waiting for conversation start.\r\n{1}", pendingSockets, socketProxy);
        }

        /// <summary>
        /// We clean up network proxies that have gone stale after a certain timeout period
        /// </summary>
        /// <param name="state"></param>
        private void OnCleanupTimer(object state)
        {
            try
            {
                List<NetworkSocketProxy> staleList;

                DateTimeOffset now = DateTimeOffset.Now;
                // With a timeout of 60 seconds, the cutoff is one minute before now. A socket
                // connected earlier than that is stale.
                DateTimeOffset staleConnectionCutoff = now.AddSeconds(-1*StaleConnectionTimeout);

                lock (m_Lock)
                {
                    // The stale proxies are copied under the lock and closed outside it, because
                    // Close fires handlers that take m_Lock and change m_ConnectedProxies.
                    staleList = m_ConnectedProxies.Where(s => s.Connected < staleConnectionCutoff).ToList();
                }

                foreach (NetworkSocketProxy proxy in staleList)
                {
                    Log.Write(LogMessageSeverity.Information, LogCategory, "Removing pending TCP Connection because it's been waiting too long to connect", "The TCP socket was connected on {0:G} and has exceeded the pending connection timeout of {1:N0} seconds.",
                        proxy.Connected, StaleConnectionTimeout);

                    // Closing fires SocketProxy_Closed, which removes the proxy from
                    // m_ConnectedProxies and updates the pending count.
                    proxy.Close(); // will lead to removal from the list with appropriate callbacks
                    proxy.SafeDispose(); // dispose of any buffers it is holding
                }
            }
            catch (Exception ex)
            {
                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, true, LogCategory, "Unable to clean up all stale connections due to a " + ex.GetType(), "While cleaning up stale connections an exception was thrown.  Some stale connections may be left in memory (but will likely be attempted againon the next cleanup interval).\r\nException: {0}", ex.Message);
            }
        }
    }
}
