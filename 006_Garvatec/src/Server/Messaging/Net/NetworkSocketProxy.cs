using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using Garvatec.Messaging;
using Garvatec.Messaging.Net;

namespace Garvatec.Server.Messaging.Net
{
    /// <summary>
    /// Encapsulates a single socket connection, see also the derived classes for agent and analyst proxies.
    /// </summary>
    internal abstract class NetworkSocketProxy : IDisposable
    {
        /// <summary>
        /// 8388608 = 8 * 1024 * 1024. Above this, Write blocks the caller for up to 15 seconds,
        /// then fails the connection.
        /// </summary>
        private const int MaxOutstandingBytes = 8388608; //8MB max outstanding data to a connection before we close it.

        private readonly object m_Lock = new object();
        private readonly LiveMonitorServer m_Server;
        private readonly TcpClient m_TcpClient;
        private readonly Stream m_TcpStream;
        private readonly PipeStream m_WriteStream = new PipeStream(8192);

        private NetworkSerializer m_ReceiveSerializer;
        private bool m_IsDisposed;
        private bool m_ConnectionFailed;
        private bool m_Closed;
        private bool m_InAsyncWrite;
        private bool m_Started;

        #region Construction, Initialization, and Shutdown

        /// <summary>
        /// Establish a new proxy
        /// </summary>
        /// <param name="server">The owning server</param>
        /// <param name="tcpClient">The underlying TcpClient we use to communicate.</param>
        internal NetworkSocketProxy(LiveMonitorServer server, TcpClient tcpClient)
        {
            // Set before the TLS handshake below, so it records the accept time, not the time
            // authentication finished.
            Connected = DateTimeOffset.Now;

            m_Server = server;
            m_TcpClient = tcpClient;

            //we need to know whether we're using secure sockets or not.
            NetworkStream sourceStream = m_TcpClient.GetStream();

            if (server.UseSsl)
            {
                SslStream sslStream = new SslStream(sourceStream, false);

                // Synchronous handshake: it blocks the constructing thread and throws out of the
                // constructor on failure. It offers TLS 1.2 only, requires no client certificate
                // and skips revocation checks.
                sslStream.AuthenticateAsServer(server.ServerCertificate, false, SslProtocols.Tls12, false);

                m_TcpStream = sslStream;
            }
            else
            {
                //not secure so the normal stream is all that is needed
                m_TcpStream = sourceStream;
            }
        }

        /// <summary>
        /// When a connection proxy is first created we note the time it connected.  At this point we have
        /// no idea who the connection is for since we haven't exchanged any packets yet.
        /// </summary>
        public DateTimeOffset Connected { get; private set; }

        /// <summary>
        /// The owning proxy manager
        /// </summary>
        public LiveMonitorServer ProxyManager
        {
            get { return m_Server; }
        }

        /// <summary>
        /// Start reading from the socket.  This happens automatically after the conversation is set up.
        /// </summary>
        public void Start()
        {
            byte[] buffer;

            lock (m_Lock)
            {
                //if we've already been shut down don't extend our life any more
                if (m_Started || m_IsDisposed || m_Closed || m_ConnectionFailed)
                    return;

                m_Started = true;

                //kick off a read on the first packet header, after this it's all callbacks.
                buffer = m_Server.Buffers.AllocateBuffer();

                // The buffer is passed as state so the callback can return it to the pool.
                m_TcpStream.BeginRead(buffer, 0, buffer.Length, ProxySocketReadCallback, buffer);
            }
        }

        public NetworkSerializer ReceiveSerializer
        {
            get
            {
                if (m_ReceiveSerializer == null)
                    m_ReceiveSerializer = new NetworkSerializer();

                return m_ReceiveSerializer;
            }
        }

        /// <summary>
        /// Fires when the underlying connection has failed
        /// </summary>
        public event NetworkEventHandler Failed;

        /// <summary>
        /// Fires when the underlying connection has closed - either because it had to close, was asked to close, or
        /// we got an error.
        /// </summary>
        public event EventHandler Closed;

        public void Close()
        {
            // OnClose and OnClosed errors are reported rather than thrown, so one failure still
            // lets the other step and Dispose run. m_Closed is set inside OnClosed.
            if (!m_Closed)
            {
                try
                {
                    OnClose();
                }
                catch (Exception ex)
                {
                    ErrorNotifier.Notify(this, ex);
                }

                try
                {
                    OnClosed();
                }
                catch (Exception ex)
                {
                    ErrorNotifier.Notify(this, ex);
                }
            }

            if (!m_IsDisposed)
                Dispose();
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Support deterministic deletion by implementing the IDisposable pattern
        /// </summary>
        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Support deterministic deletion by implementing the IDisposable pattern
        /// </summary>
        /// <param name="releaseManaged">Specifies whether to release managed resources or not (true always unless called by code)</param>
        protected virtual void Dispose(bool releaseManaged)
        {
            // There is no finalizer, so only the Dispose() path with true does any work.
            if (!releaseManaged)
                return;

            if (m_IsDisposed)
                return;

            // Set before releasing, so a re-entrant or repeated call returns early.
            m_IsDisposed = true;

            //only free the managed resources (all unmanaged resources are inside these managed objects)
            try
            {
                if (m_TcpStream != null)
                {
                    m_TcpStream.Close();
                    m_TcpStream.Dispose();
                } //if (m_TcpStream != null)

                ((IDisposable)m_TcpClient).Dispose();
            }
            catch (Exception ex)
            {
                ErrorNotifier.Notify(this, ex);
            }

            // Disposed outside the try, so socket cleanup errors don't skip it.
            if (m_WriteStream != null)
                m_WriteStream.Dispose();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Writes these bytes to the output stream, handling the need to send them asynchronously if needed.
        /// </summary>
        /// <param name="buffer">The byte contents of the packet to write</param>
        /// <param name="length">The count of valid bytes in the buffer, which should be at least the length of the packet.</param>
        /// <remarks>The buffer must be an allocated buffer but the count needn't match the actual length passed.</remarks>
        public void Write(byte[] buffer, int length)
        {
            long totalOutstanding;
            long currentPosition;

            lock (m_Lock)
            {
                // The write stream is read from Position and appended at Length. Save the read
                // point, append at the end, then restore it. Example: Position 100, Length 300,
                // write 50 → data at 300..349, Position back to 100, 250 bytes unread.
                currentPosition = m_WriteStream.Position;
                m_WriteStream.Position = m_WriteStream.Length;
                m_WriteStream.Write(buffer, 0, length);
                m_WriteStream.Position = currentPosition; //reset the position for reading

                totalOutstanding = m_WriteStream.UnreadLength;
            }

            // Called outside the lock because EnsureWriting takes m_Lock itself.
            EnsureWriting();

            // Backpressure: a slow receiver makes the writer wait instead of growing the queue
            // without limit.
            if (totalOutstanding > MaxOutstandingBytes)
            {
                //we're going to stall until some of our data has been written.
                DateTimeOffset stallTimeout = DateTimeOffset.Now.AddSeconds(15);

                while (totalOutstanding > MaxOutstandingBytes && stallTimeout > DateTimeOffset.Now)
                {
                    lock (m_Lock)
                    {
                        // Wait releases m_Lock for up to 16 ms, so the write callback can take it
                        // and drain the queue. UnreadLength is then re-read under the lock.
                        System.Threading.Monitor.Wait(m_Lock, 16);

                        totalOutstanding = m_WriteStream.UnreadLength;
                    }
                }

                // Only the deadline is checked here, and failing closes the proxy.
                if (stallTimeout <= DateTimeOffset.Now)
                {
                    OnFailed("The buffer of pending data for the proxy has exceeded our maximum.  This usually indicates the receiving end has stalled.");
                }
            }
        }

        /// <summary>
        /// Convenience method to pass a NetworkPacket object to the other end of a conversation - this only works
        /// when the underlying packet knows how to lend itself.
        /// </summary>
        /// <param name="networkPacket"></param>
        public void Write(NetworkMessage networkPacket)
        {
            // Exactly networkPacket.Length bytes are queued, so the message's Length must match
            // what Write produces.
            using (MemoryStream packetStream = new MemoryStream(networkPacket.Length))
            {
                networkPacket.Write(packetStream);

                packetStream.Position = 0;

                Write(packetStream.ToArray(), networkPacket.Length);
            }
        }

        public override string ToString()
        {
            string retVal;

            try
            {
                // RemoteEndPoint can throw once the socket is disposed. The catch below gives the
                // fallback text.
                IPEndPoint remote = (IPEndPoint)m_TcpClient.Client.RemoteEndPoint;
                IPEndPoint local = (IPEndPoint)m_TcpClient.Client.LocalEndPoint;
                
                string remoteAddress = remote == null ? "(Unknown)" : string.Format("{0}:{1}", remote.Address, remote.Port);
                string localAddress = local == null ? "(Unknown)" : string.Format("{0}:{1}", local.Address, local.Port);

                retVal = string.Format("{2}Socket Proxy from {0} to {1}", remoteAddress, localAddress, m_Server.UseSsl ? "Encrypted " : string.Empty);
            }
            catch
            {
                retVal = "Socket Proxy from (Unknown) to (Unknown)";
            }

            return retVal;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Invoked when the socket has been closed, either because of an error or on a request.  This method
        /// is invoked BEFORE the socket is closed an any owned resources unloaded.
        /// </summary>
        protected virtual void OnClose()
        {

        }

        /// <summary>
        /// Invoked after the socket has been closed, either because of an error or on a request.  This method
        /// is invoked after the socket and all owned resources are unloaded.
        /// 
        /// Maintains the one-time aspect of firing the event.
        /// </summary>
        protected virtual void OnClosed()
        {
            // Closed fires at most once. The flag is flipped under the lock and the handlers run
            // outside it.
            bool firedEvent = false;

            lock (m_Lock)
            {
                if (!m_Closed)
                {
                    m_Closed = true;
                    firedEvent = true;
                } //if (!m_Closed)
            } //lock(m_Lock)

            if (firedEvent)
            {
                EventHandler closedEvent;

                closedEvent = Closed;
                if (closedEvent != null)
                    closedEvent(this, new EventArgs());
            } //if (firedEvent)
        }

        /// <summary>
        /// Invoked when the socket has failed and must be closed, either because of an error or on a request.  This method
        /// is invoked BEFORE the socket is closed and any owned resources unloaded.
        /// 
        /// Maintains the one-time aspect of firing the event.
        /// </summary>
        protected virtual void OnFailed(string message)
        {
            bool firedEvent = false;

            lock (m_Lock)
            {
                if (!m_ConnectionFailed)
                {
                    m_ConnectionFailed = true;
                    firedEvent = true;
                } //if (!m_ConnectionFailed)
            } //lock(m_Lock)

            if (firedEvent)
            {
                NetworkEventHandler failedEvent;

                failedEvent = Failed;
                if (failedEvent != null)
                    failedEvent(this, new NetworkEventArgs(message));
            } //if (firedEvent)

            // Every failure ends in Close, so Failed always fires before Closed.
            Close();
        }

        /// <summary>
        /// Checks to see if we're blocked from writing despite having data to send and starts writing if we need to.
        /// </summary>
        protected void EnsureWriting()
        {
            byte[] writeBuffer = null;
            int bytesRead = 0;

            lock (m_Lock)
            {
                // Only one BeginWrite is outstanding at a time. This keeps byte order on the wire,
                // and m_InAsyncWrite is cleared in the write callback.
                if ((m_Closed == false) && (m_ConnectionFailed == false) && (m_InAsyncWrite == false) && (m_WriteStream.Length > 0))
                {
                    writeBuffer = m_Server.Buffers.AllocateBuffer();
                    // Reading here is what lowers UnreadLength and releases a stalled Write. At
                    // most one pool buffer's worth is sent per write.
                    bytesRead = m_WriteStream.Read(writeBuffer, 0, writeBuffer.Length);
                    m_WriteStream.Trim();

                    m_InAsyncWrite = true;
                } //if ok to write
            } // lock(m_Lock)

            if (writeBuffer != null && bytesRead > 0)
            {
                // The buffer rides as state so the write callback can return it to the pool.
                m_TcpStream.BeginWrite(writeBuffer, 0, bytesRead, ProxySocketWriteCallback, writeBuffer);
            } //if (writeBuffer != null)
        }

        /// <summary>
        /// Invoked when a read operation on the m_TcpStream has completed.
        /// </summary>
        private void ProxySocketReadCallback(IAsyncResult result)
        {
            byte[] readBuffer = null;
            byte[] buffer = null;

            try
            {
                readBuffer = (byte[])result.AsyncState;

                lock (m_Lock)
                {
                    // After shutdown, return without touching the stream. The finally block still
                    // frees the read buffer.
                    if (m_Closed || m_IsDisposed || m_ConnectionFailed)
                        return;
                }

                int count = m_TcpStream.EndRead(result);

                // A zero count means the remote end closed its side.
                if (count == 0)
                {
                    //logically, we just disconnected.  The best shot we have to disconnect cleanly is to start a close.
                    Close();
                }
                else
                {
                    //process this buffer
                    OnSocketRead(readBuffer, count);

                    //restart the read operation if we're still connected at this point
                    if ((m_Closed == false) && (m_IsDisposed == false))
                    {
                        // A fresh buffer is used because readBuffer goes back to the pool in the
                        // finally block. OnSocketRead has finished before the next read, so reads
                        // are handled one at a time and in order.
                        buffer = m_Server.Buffers.AllocateBuffer();

                        m_TcpStream.BeginRead(buffer, 0, buffer.Length, ProxySocketReadCallback, buffer);
                    }
                } //if we read any bytes
            }
            catch (SocketException ex) //this is for errors that aren't IO exceptions - rare but it happens
            {
                // buffer is non-null only if a new read was allocated but BeginRead threw.
                // readBuffer is freed in finally.
                SafeFreeBuffer(buffer);
                //this indicates that the conversation should be closed.
                OnFailed(ex.Message);
            }
            catch (IOException ex)
            {
                SafeFreeBuffer(buffer);
                //if this is one of the types of exceptions due to the socket closing, we want to handle that specifically
                if ((ex.InnerException != null) && (ex.InnerException is SocketException))
                {
                    //this indicates that the conversation should be closed.
                    OnFailed(ex.Message);
                }
                else
                {
                    // IO errors caused by the socket itself are expected on disconnect and are not
                    // logged. Other IO errors are logged and then fail the connection.
                    if (Monitor.Log.SilentMode == false)
                        Monitor.Log.RecordException(0, ex, null, "Loupe.Network.Proxy", true);
                    OnFailed(ex.Message);
                }
            }
            catch (Exception ex)
            {
                SafeFreeBuffer(buffer);

                if (Monitor.Log.SilentMode == false)
                    Monitor.Log.RecordException(0, ex, null, "Loupe.Network.Proxy", true);
                OnFailed(ex.Message);
            }
            finally
            {
                //free the current buffer so it can be reused.
                SafeFreeBuffer(readBuffer);
            }
        }

        /// <summary>
        /// Null is a no-op. Pool errors are logged, not thrown, so finally blocks cannot throw from
        /// here.
        /// </summary>
        private void SafeFreeBuffer(byte[] buffer)
        {
            if (buffer == null)
                return;

            try
            {
                m_Server.Buffers.FreeBuffer(buffer);
            }
            catch (Exception ex)
            {
                if (Monitor.Log.SilentMode == false)
                    Monitor.Log.RecordException(0, ex, null, "Loupe.Network.Proxy", true);
            }
        }

        /// <summary>
        /// Invoked when the data we're writing to the target socket has been written.
        /// </summary>
        private void ProxySocketWriteCallback(IAsyncResult result)
        {
            byte[] writeBuffer = null;

            try
            {
                writeBuffer = (byte[])result.AsyncState;

                lock (m_Lock)
                {
                    // Returning leaves m_InAsyncWrite set, which stops any further writes on a
                    // closed proxy.
                    if (m_Closed || m_IsDisposed || m_ConnectionFailed)
                        return;
                }

                m_TcpStream.EndWrite(result);

                lock (m_Lock)
                {
                    // Cleared only after EndWrite succeeds, then EnsureWriting sends the next
                    // queued chunk.
                    m_InAsyncWrite = false;
                }

                EnsureWriting();
            }
            catch (SocketException ex)
            {
                OnFailed(ex.Message);
            }
            catch (IOException ex)
            {
                //if this is one of the types of exceptions due to the socket closing, we want to handle that specifically
                if ((ex.InnerException != null) && (ex.InnerException is SocketException))
                {
                    OnFailed(ex.Message);
                }
                else
                {
                    if (Monitor.Log.SilentMode == false)
                        Monitor.Log.RecordException(0, ex, null, "Loupe.Network.Proxy", true);
                    OnFailed(ex.Message);
                }
            }
            catch (Exception ex)
            {
                if (Monitor.Log.SilentMode == false)
                    Monitor.Log.RecordException(0, ex, null, "Loupe.Network.Proxy", true);
                OnFailed(ex.Message);
            }
            finally
            {
                //free the current buffer so it can be reused.
                SafeFreeBuffer(writeBuffer);
            }
        }

        /// <summary>
        /// Invoked when data is read from socket, this is the meat of what the derived objects do
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="dataLength"></param>
        protected abstract void OnSocketRead(byte[] buffer, int dataLength);

        #endregion
    }
}
