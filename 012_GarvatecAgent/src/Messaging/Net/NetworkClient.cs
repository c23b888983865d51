/*
 * Keeps one TCP connection to a server, optionally wrapped in SSL, on a dedicated background
 * thread and hands the received bytes to a derived class. Run loops: it connects, stores the
 * stream under m_Lock, lets Connect open the conversation, then feeds each read into a fresh
 * NetworkSerializer and calls TransferData to drain messages through ReadNetworkMessage. When the
 * connection ends or fails, it is torn down and Disconnected is raised. The client then either
 * closes, when RetryConnections is false, or waits with a doubling delay and tries again. Close
 * may come from any thread; it sets the wait handle and disposes the stream so that Run stops.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using Garvatec.Analyst.Data;
using Garvatec.Monitor;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    /// A TCP connection to a live monitor server, run on its own thread: connects, lets the derived
    /// class open the conversation (Connect), then hands each batch of received data to TransferData.
    /// It connects again after a lost connection until closed, when RetryConnections is set.
    /// </summary>
    public abstract class NetworkClient : IDisposable
    {
        /// <summary>
        /// Cap for the retry wait: starting from 500 ms it doubles to 1000, 2000, 4000 and 8000,
        /// then stays at 10000.
        /// </summary>
        private const int MaxRetryDelay = 10000;

        private readonly object m_Lock = new object();
        private readonly NetworkConnectionOptions m_Options;
        /// <summary>
        /// When false, SendMessage throws, so such a client can only receive.
        /// </summary>
        private readonly bool m_CanSendCommands;
        /// <summary>
        /// Set once by Close; the retry wait in Run blocks on it, so Close cuts the wait short.
        /// </summary>
        private readonly ManualResetEvent m_ClosedEvent = new ManualResetEvent(false);
        private NetworkSerializer m_Serializer = new NetworkSerializer();
        private Thread m_Thread;
        private TcpClient m_TcpClient;
        private Stream m_Stream;
        private bool m_IsConnected;
        private bool m_IsClosed;

        protected NetworkClient(NetworkConnectionOptions options, bool canSendCommands, int majorVersion, int minorVersion)
        {
            m_Options = options;
            m_CanSendCommands = canSendCommands;
            MajorVersion = majorVersion;
            MinorVersion = minorVersion;
        }

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler Closed;

        /// <summary>The session file format version this client speaks.</summary>
        public int MajorVersion { get; private set; }
        public int MinorVersion { get; private set; }

        public bool IsConnected
        {
            get { lock (m_Lock) return m_IsConnected; }
        }

        public bool IsClosed
        {
            get { lock (m_Lock) return m_IsClosed; }
        }

        public NetworkConnectionOptions GetOptions()
        {
            return m_Options;
        }

        public void Start()
        {
            lock (m_Lock)
            {
                // A client runs at most one thread and cannot be started again after Close.
                if (m_Thread != null || m_IsClosed)
                    return;

                m_Thread = new Thread(Run) { IsBackground = true, Name = GetType().Name };
                m_Thread.Start();
            }
        }

        public void Close()
        {
            lock (m_Lock)
            {
                if (m_IsClosed)
                    return;

                m_IsClosed = true;
                m_ClosedEvent.Set();
                // Disposing the stream under the lock makes a Read blocked on the Run thread fail
                // or return, so that thread leaves its loop.
                CloseConnection();
            }

            // Raised outside the lock and only once, since a second Close returns early.
            Closed?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Whether the client connects again after losing its connection.
        /// </summary>
        protected virtual bool RetryConnections
        {
            get { return true; }
        }

        /// <summary>
        /// Opens the conversation on a new connection; false drops the connection.
        /// </summary>
        protected abstract bool Connect();

        /// <summary>
        /// Processes what has been received; read it with ReadNetworkMessage until null.
        /// </summary>
        protected abstract void TransferData();

        protected NetworkMessage ReadNetworkMessage()
        {
            // Reads without m_Lock; the serializer is filled and replaced only on the Run thread,
            // which is also the thread that calls TransferData.
            return m_Serializer.ReadNext();
        }

        protected void SendMessage(NetworkMessage message)
        {
            if (!m_CanSendCommands)
                throw new InvalidOperationException("This client only receives.");

            // Writing under m_Lock keeps messages sent from the timer thread and the Run thread
            // from interleaving, and keeps Close from disposing the stream in the middle of a
            // write.
            lock (m_Lock)
            {
                if (m_Stream == null)
                    throw new InvalidOperationException("The client is not connected.");

                message.Write(m_Stream);
                m_Stream.Flush();
            }
        }

        private void Run()
        {
            int retryDelay = 500;
            byte[] buffer = new byte[8192];

            while (!IsClosed)
            {
                bool wasConnected = false;
                try
                {
                    TcpClient tcpClient = new TcpClient();
                    tcpClient.Connect(m_Options.HostName, m_Options.Port);
                    Stream stream = tcpClient.GetStream();
                    if (m_Options.UseSsl)
                    {
                        SslStream sslStream = new SslStream(stream, false);
                        sslStream.AuthenticateAsClient(m_Options.HostName);
                        stream = sslStream;
                    }

                    lock (m_Lock)
                    {
                        // Close may have run during the connect or the SSL handshake; storing the
                        // connection then would leave it open after Close.
                        if (m_IsClosed)
                        {
                            tcpClient.Close();
                            break;
                        }
                        m_TcpClient = tcpClient;
                        m_Stream = stream;
                        m_Serializer = new NetworkSerializer(); // nothing of an earlier connection carries over
                        m_IsConnected = true;
                    }
                    wasConnected = true;

                    // A false return skips reading: the connection is torn down in finally,
                    // Disconnected is still raised, and the backoff is not reset.
                    if (Connect())
                    {
                        retryDelay = 500;
                        Connected?.Invoke(this, EventArgs.Empty);

                        int count;
                        // Read returns 0 when the server shuts the connection; the loop then ends
                        // and the same teardown follows, without an exception.
                        while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            m_Serializer.AppendData(buffer, count);
                            TransferData();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // a lost connection, or data the conversation could not take: either way the connection is dropped
                    if (!IsClosed && !Log.SilentMode)
                        Log.Write(LogMessageSeverity.Verbose, LogWriteMode.Queued, ex, "Garvatec.Messaging.Net", "Live connection lost", "{0}\r\nException: {1}", m_Options, ex.Message);
                }
                finally
                {
                    // Runs on every path out of the try, including the early break, and takes
                    // m_Lock as CloseConnection requires.
                    lock (m_Lock)
                    {
                        CloseConnection();
                    }
                }

                if (wasConnected)
                    Disconnected?.Invoke(this, EventArgs.Empty);

                // A non-retrying client gets one attempt: even a failed first connect closes it
                // for good and raises Closed.
                if (!RetryConnections)
                {
                    Close();
                    break;
                }

                // Returns early when Close sets the event; the while condition then ends the loop.
                m_ClosedEvent.WaitOne(retryDelay);
                retryDelay = Math.Min(retryDelay * 2, MaxRetryDelay);
            }
        }

        /// <summary>
        /// Callers hold m_Lock. A second call does nothing more, since each field is set to null
        /// once it is released.
        /// </summary>
        private void CloseConnection()
        {
            m_IsConnected = false;
            if (m_Stream != null)
            {
                try { m_Stream.Dispose(); } catch (IOException) { }
                m_Stream = null;
            }
            if (m_TcpClient != null)
            {
                m_TcpClient.Close();
                m_TcpClient = null;
            }
        }
    }
}
