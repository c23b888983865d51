using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;

using Garvatec.Data;
using Garvatec.Messaging.Net;
using Garvatec.Analyst.Data;
using Garvatec.Monitor;

namespace Garvatec.Server.Client
{
    /// <summary>
    /// Information about a single live session
    /// </summary>
    [DebuggerDisplay("{Id}, Updated: {LastContact}, Available: {IsAvailable}")]
    public class LiveSession : IRemoteViewerConnection, INotifyPropertyChanged
    {
        private const string LogCategory = "Loupe.Network.Client";

        private const int MaxMessages = 1000;

        // Identity fields are readonly to avoid re-entrancy hassles
        private readonly Guid m_RepositoryId;
        private readonly Guid m_SessionId;
        private readonly LiveSessionsClient m_SessionsClient;

        // These fields are mutable and have to be locked to protect them
        private readonly object m_Lock = new object();
        private bool m_IsAvailable;
        private bool m_IsConnected;
        private bool m_IsClosed;
        private SessionHeader m_SessionHeader;
        private DateTimeOffset m_LastContact;
        private TimeSpan m_ClockDrift;
        private TimeSpan m_Latency;
        private int m_PacketsLost;

        /// <summary>
        /// m_ConnectionLock guards the buffer, the sequence, the channel and the subscriber. m_Lock
        /// guards the state properties. No method shown holds one while taking the other.
        /// </summary>
        private readonly object m_ConnectionLock = new object();
        private readonly Queue<ILogMessage> m_MessageQueue = new Queue<ILogMessage>();
        private long m_LastSequence;
        private Guid m_ChannelId;
        private LiveSessionSubscriber m_CurrentDataClient;

        #region Public Events

        /// <summary>
        /// Raised when a new log message is available from the remote log (through the GetNewMessages call)
        /// </summary>
        public event MessageAvailableEventHandler MessageAvailable;

        /// <summary>
        /// INotifyPropertyChanged.PropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Construct a new representation of this session
        /// </summary>
        /// <param name="header"></param>
        public LiveSession(SessionHeader header)
            :this(header, Guid.Empty)
        {            
        }

        /// <summary>
        /// Construct a new representation of this session with a live connection
        /// </summary>
        /// <param name="header"></param>
        /// <param name="repositoryId"></param>
        /// <param name="sessionsClient"></param>
        public LiveSession(SessionHeader header, Guid repositoryId, LiveSessionsClient sessionsClient = null)
        {
            // Without a sessions client, Connect always throws. The single-argument constructor
            // also leaves the repository id empty.
            m_RepositoryId = repositoryId;
            m_SessionsClient = sessionsClient;

            m_SessionId = header.Id;
            Update(header);
        }

        #region Public Methods and Properties

        /// <summary>
        /// The unique id of this session
        /// </summary>
        public Guid Id { get { return m_SessionId; } }

        /// <summary>
        /// Sends a synchronization criteria up to the server to adjust our tracking
        /// </summary>
        /// <param name="criteria"></param>
        public void SendToServer(SessionCriteria criteria)
        {
            lock (m_ConnectionLock)
            {
                // The subscriber is null before the first Connect and after Disconnect, so
                // criteria can be sent only while a subscriber exists.
                if (m_CurrentDataClient == null)
                {
                    throw new InvalidOperationException(
                        "There is no live sessions client available to interact to the server with");
                }

                m_CurrentDataClient.SendToServer(criteria);
            }
        }

        /// <summary>
        /// Indicates whether new data can be retrieved for this session
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                lock (m_Lock)
                {
                    return m_IsAvailable;
                }
            }
            private set
            {
                // PropertyChanged is raised only when SetValue returns true.
                if (Field<bool>.SetValue(m_Lock, ref m_IsAvailable, value))
                {
                    OnPropertyChanged(new PropertyChangedEventArgs("IsAvailable"));
                }
            }
        }

        /// <summary>
        /// Indicates whether the live connection for this session is established
        /// </summary>
        public bool IsConnected
        {
            get
            {
                lock (m_Lock)
                {
                    return m_IsConnected;
                }
            }
            private set
            {
                if (Field<bool>.SetValue(m_Lock, ref m_IsConnected, value))
                {
                    OnPropertyChanged(new PropertyChangedEventArgs("IsConnected"));
                }
            }
        }

        /// <summary>
        /// Indicates whether the session is closed or not.
        /// </summary>
        public bool IsClosed
        {
            get
            {
                lock (m_Lock)
                {
                    return m_IsClosed;
                }
            }
            private set
            {
                if (Field<bool>.SetValue(m_Lock, ref m_IsClosed, value))
                {
                    OnPropertyChanged(new PropertyChangedEventArgs("IsClosed"));
                }
            }
        }

        //Subscribers may use this to decide if they should want to adjust their criteria
        public bool HasSubscribers
        {
            get
            {
                // This is true while at least one MessageAvailable handler is attached.
                return (MessageAvailable != null);
            }
        }

        /// <summary>
        /// Indicates this session has some corrupt data
        /// </summary>
        public bool HasCorruptData
        {
            get
            {
                return (m_PacketsLost > 0);
            }
        }

        /// <summary>
        /// The number of sequences we've recognized as corrupt.
        /// </summary>
        public int PacketsLostCount
        {
            get
            {
                return m_PacketsLost;
            }
        }

        // This is not a timestamp, this was the last time WE Heard From the server.
        /// <summary>
        /// The last time information about this session was updated.
        /// </summary>
        public DateTimeOffset LastContact
        {
            get
            {
                lock (m_Lock)
                {
                    return m_LastContact;
                }
            }
            private set
            {
                if (Field<DateTimeOffset>.SetValue(m_Lock, ref m_LastContact, value))
                {
                    OnPropertyChanged(new PropertyChangedEventArgs("LastContact"));
                }
            }
        }

        /// <summary>
        /// The last known estimated time (when this information was updated) between the client and the server
        /// </summary>
        public TimeSpan ClockDrift
        {
            get
            {
                lock (m_Lock)
                {
                    return m_ClockDrift;
                }
            }
            private set
            {
                if (Field<TimeSpan>.SetValue(m_Lock, ref m_ClockDrift, value))
                {
                    OnPropertyChanged(new PropertyChangedEventArgs("ClockDrift"));
                }
            }
        }

        /// <summary>
        /// The last known estimated latency (when this information was updated) of the connection between the client and the server
        /// </summary>
        public TimeSpan Latency
        {
            get
            {
                lock (m_Lock)
                {
                    return m_Latency;
                }
            }
            private set
            {
                if (Field<TimeSpan>.SetValue(m_Lock, ref m_Latency, value))
                {
                    OnPropertyChanged(new PropertyChangedEventArgs("Latency"));
                }
            }
        }

        /// <summary>
        /// The last known information about this session
        /// </summary>
        public SessionHeader SessionHeader
        {
            get
            {
                lock (m_Lock)
                {
                    return m_SessionHeader;
                }
            }
            private set
            {
                bool changed = false;
                // The change is decided under the lock, but PropertyChanged is raised after the
                // lock is released. Comparison is by reference, so a new header object with
                // identical content still counts as a change.
                lock (m_Lock)
                {
                    if (!ReferenceEquals(m_SessionHeader, value))
                    {
                        changed = true;
                        m_SessionHeader = value;
                    }
                }
                if (changed)
                {
                    OnPropertyChanged(new PropertyChangedEventArgs("SessionHeader"));
                }
            }
        }

        /// <summary>
        /// Represents the state of this LiveSession instance as a SessionHeaderMessage instance.
        /// </summary>
        public SessionHeaderMessage SessionHeaderMessage
        {
            get
            {
                SessionHeaderMessage returnValue;
                lock (m_Lock)
                {
                    // Monitor locks are re-entrant, so reading SessionHeader and ClockDrift
                    // through their locking getters while holding m_Lock does not deadlock, and
                    // both values come from the same moment.
                    returnValue = new SessionHeaderMessage(SessionHeader, ClockDrift);
                }
                return returnValue;
            }
        }

        /// <summary>
        /// Opens a connection to the server for this session.  The session must be available for you or connecting on it will fail.
        /// </summary>
        public void Connect()
        {
            // This is checked before taking the lock because the client is readonly and set once
            // in the constructor.
            if (m_SessionsClient == null)
            {
                throw new InvalidOperationException("There is no live sessions client available to interact to the server with");
            }

            lock (m_ConnectionLock)
            {
                // A new subscriber is built only when there is none or the current one has closed,
                // so calling Connect while a connection is live does nothing.
                if (m_CurrentDataClient == null || m_CurrentDataClient.IsClosed)
                { //we don't want to make a new connection until our current one is disconnected
                    //make sure we're cleaned up first (probably already)
                    SafeCloseDataClient();

                    // Each subscriber gets a fresh channel id, so no two connections from this
                    // instance share one.
                    m_ChannelId = Guid.NewGuid();
                    // Passing the highest sequence seen so far lets a reconnect resume after the
                    // last message already buffered. Disconnect resets it to 0, so the next
                    // Connect starts from the beginning again.
                    m_CurrentDataClient = new LiveSessionSubscriber(m_SessionsClient.GetOptions(), m_RepositoryId, m_SessionId, m_ChannelId, m_LastSequence);
                    m_CurrentDataClient.Start();
                    m_CurrentDataClient.MessageAvailable += CurrentDataClient_MessageAvailable;
                    m_CurrentDataClient.Connected += CurrentDataClient_ConnectionChanged;
                    m_CurrentDataClient.Disconnected += CurrentDataClient_ConnectionChanged;
                    m_CurrentDataClient.Closed += CurrentDataClient_Closed;
                }
            }
        }

        /// <summary>
        /// Closes the connection to the server for this session so that we don't send up synchronization criteria changes and resets our sync state
        /// </summary>
        public void Disconnect()
        {
            SafeCloseDataClient();

            lock (m_ConnectionLock)
            {
                // This runs after SafeCloseDataClient has nulled the subscriber, so late messages
                // from the old one fail the sender check and cannot refill the cleared buffer.
                m_MessageQueue.Clear();
                m_LastSequence = 0;
            }
        }

        /// <summary>
        /// Retrieves a set of messages currently available
        /// </summary>
        /// <returns></returns>
        public ILogMessage[] GetMessageBuffer()
        {
            ILogMessage[] returnValue;
            lock (m_ConnectionLock)
            {
                // Returns a copy, oldest first, so callers can enumerate it without holding the
                // lock.
                returnValue = m_MessageQueue.ToArray();
            }
            return returnValue;
        }

        /// <summary>
        /// Updates our knowledge of this session.
        /// </summary>
        /// <param name="header"></param>
        public void Update(SessionHeader header)
        {
            // The id is fixed by the first header, so every later header must belong to the same
            // session.
            if (header.Id != m_SessionId)
            {
                throw new ArgumentException("The supplied header is not for the same session as this live agent.");
            }

            SessionHeader = header;
            // This is our local receipt time, not a value taken from the header.
            LastContact = DateTimeOffset.Now;
            // Any status other than Running marks the session unavailable and closed. The two
            // flags are always set as opposites here.
            IsAvailable = (header.Status == SessionStatus.Running);
            IsClosed = (header.Status != SessionStatus.Running);
        }

        /// <summary>
        /// Updates our information about what the clock drift and latency are between the client and server.
        /// </summary>
        /// <param name="clockDriftMessage"></param>
        public void Update(ClockDriftMessage clockDriftMessage)
        {
            // Drift messages for other sessions are rejected in the same way as headers.
            if (clockDriftMessage.Id != m_SessionId)
            {
                throw new ArgumentException("The supplied header is not for the same session as this live agent.");
            }

            ClockDrift = clockDriftMessage.ClockDrift;
            Latency = clockDriftMessage.Latency;
        }
        #endregion
        #region Private Methods and Properties


        private void CurrentDataClient_Closed(object sender, EventArgs e)
        {
            lock (m_ConnectionLock)
            {
                // Events from a subscriber that has since been replaced or released are dropped
                // here. Only the current subscriber may change state or add messages.
                if (!ReferenceEquals(sender, m_CurrentDataClient))
                {
                    return;  //a previous connection - not important to us
                }
            }
            // A closed subscriber only makes the session unavailable. IsClosed is changed only by
            // Update.
            IsAvailable = false;
        }

        private void CurrentDataClient_ConnectionChanged(object sender, EventArgs e)
        {
            bool isConnected;
            lock (m_ConnectionLock)
            {
                if (!ReferenceEquals(sender, m_CurrentDataClient))
                {
                    return;  //a previous connection - not important to us
                }
                isConnected = m_CurrentDataClient.IsConnected;
            }
            IsConnected = isConnected;
        }

        private void CurrentDataClient_MessageAvailable(object sender, MessageAvailableEventArgs e)
        {
            lock (m_ConnectionLock)
            {
                if (!ReferenceEquals(sender, m_CurrentDataClient))
                {
                    return;  //a previous connection - not important to us
                }
            }
            // The message is buffered before the event is raised, so a handler that calls
            // GetMessageBuffer already sees it. The event is raised outside the lock.
            QueueMessage(e.Message);
            OnMessageAvailable(e);
        }

        private void QueueMessage(ILogMessage newMessage)
        {
            lock (m_ConnectionLock)
            {
                // Math.Max keeps the resume point at the highest sequence even if messages arrive
                // out of order.
                m_LastSequence = Math.Max(newMessage.Sequence, m_LastSequence);

                m_MessageQueue.Enqueue(newMessage);
                // The buffer holds at most MaxMessages. The 1001st message evicts the oldest, so
                // the count stays at 1000.
                if (m_MessageQueue.Count > MaxMessages)
                {
                    m_MessageQueue.Dequeue();
                }
            }
        }

        private void SafeCloseDataClient()
        {
            LiveSessionSubscriber cachedClient;
            lock (m_ConnectionLock)
            {
                // The subscriber is swapped out under the lock but closed outside it, so Close and
                // Dispose never run while m_ConnectionLock is held.
                cachedClient = m_CurrentDataClient;
                m_CurrentDataClient = null;
            }

            if (cachedClient != null)
            {
                try
                {
                    // Handlers are removed before Close so its connection events don't reach us.
                    // Closed stays attached, but CurrentDataClient_Closed ignores it because the
                    // field is already null.
                    cachedClient.MessageAvailable -= CurrentDataClient_MessageAvailable;
                    cachedClient.Connected -= CurrentDataClient_ConnectionChanged;
                    cachedClient.Disconnected -= CurrentDataClient_ConnectionChanged;

                    cachedClient.Close();
                    cachedClient.Dispose();
                }
                catch (Exception ex)
                {
                    //if we are running in silent mode, don't report the issue. The log will still have a record of it.
                    if (Monitor.Log.SilentMode == false)
                    {
                        Monitor.Log.Write(
                            LogMessageSeverity.Information,
                            LogWriteMode.Queued,
                            ex,
                            LogCategory,
                            "Clean release of old client generated error",
                            "While cleaning up our disconnected live session subscriber an exception was thrown.  It shouldn't affect ongoing operation.\r\nException: {0}",
                            ex.Message);
                    }
                }
            }

            // This is always cleared, even when there was no subscriber to close.
            IsConnected = false;
        }

        /// <summary>
        /// Raise the MessageAvailable events
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnMessageAvailable(MessageAvailableEventArgs e)
        {
            // Copying the delegate first means a handler removed on another thread cannot leave a
            // null to be invoked.
            MessageAvailableEventHandler handler = MessageAvailable;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Notify the world that a property on this object has been updated
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
        #endregion
    }
}
