using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using Garvatec.Monitor;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    /// A class that proxies all the data received or written to a particular socket connection.
    /// </summary>
    abstract class NetworkSocketProxy : IDisposable
    {
        /// <summary>
        /// How many bytes should we read at a time?
        /// </summary>
        private const int SocketBufferSize = 8192;

        /// <summary>
        /// The server this proxy belongs to.
        /// </summary>
        private readonly LiveMonitorServer m_Server;
        /// <summary>
        /// The tcp-client object that identifies the network connection.
        /// </summary>
        private readonly TcpClient m_TcpClient;
        /// <summary>
        /// The tcp-client stream, which may be encrypted, that identifies the network connection.
        /// </summary>
        private readonly Stream m_TcpStream;
        /// <summary>
        /// The lock to ensure thread-safety of multiple proxies for this connection.
        /// </summary>
        private readonly object m_Lock = new object();

        /// <summary>
        /// Our buffer that we use when writing to the tcp/ip socket.
        /// </summary>
        private readonly MemoryStream m_WriteStream = new MemoryStream(SocketBufferSize);

        /// <summary>
        /// Indicates whether this stream is currently writing
        /// </summary>
        private bool m_InAsyncWrite;

        /// <summary>
        /// Our serializer for deserializing messages arriving from the network
        /// </summary>
        private NetworkSerializer m_ReceiveSerializer;

        /// <summary>
        /// Indicates whether dispose has run for this connection.
        /// </summary>
        private bool m_IsDisposed;

        /// <summary>
        /// Indicates whether the connection has failed.
        /// </summary>
        private bool m_ConnectionFailed;

        /// <summary>
        /// Indicates whether the connection has been closed.
        /// </summary>
        private bool m_Closed;

        /// <summary>
        ///     Creates a new instance.
        /// </summary>
        /// <param name="server">The server this object will proxy traffic for.</param>
        /// <param name="tcpClient">The tcp-client object that identifies the network connection.</param>
        internal NetworkSocketProxy(LiveMonitorServer server, TcpClient tcpClient)
        {
            m_Server = server;
            m_TcpClient = tcpClient;

            // GetStream throws InvalidOperationException when the client is not connected, and the
            // proxy is then never constructed.
            NetworkStream networkStream = m_TcpClient.GetStream();

            //Should we establish an SSL conversion on top of the TCP/IP stream?
            if (server.UseSsl)
            {
				// leaveInnerStreamOpen is false, so closing the SslStream also closes
				// networkStream.
				var sslStream = new SslStream(networkStream, false);
				// This blocks until the handshake ends, and a failed handshake throws out of the
				// constructor. No client certificate is requested and revocation is not checked.
				sslStream.AuthenticateAsServer(server.ServerCertificate, false, System.Security.Authentication.SslProtocols.Tls12, false);
                m_TcpStream = sslStream;
            }
            else
            {
                m_TcpStream = networkStream;
            }

            //Create a new buffer and kick off reading.
            var buffer = new byte[SocketBufferSize];
            // The first read starts inside the base constructor. A callback can reach OnSocketRead
            // before a derived constructor body has run, though derived field initializers have
            // already run. The buffer travels as AsyncState so the callback can find it.
            m_TcpStream.BeginRead(buffer, 0, buffer.Length, ProxySocketReadCallback, buffer);
        }

        #region NetworkSocketProxy Members

        /// <summary>
        /// Performs any processing when a close request is received and acknowledges the close.
        /// </summary>
        public void Close()
        {
            //Let everyone know we're closing.
            try
            {
                // Each stage has its own catch, so a throwing OnClose still lets OnClosed run, and
                // neither can prevent Dispose.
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

            // Dispose always runs last, even when both notifications threw.
            Dispose();
        }


        /// <summary>
        /// The server this object proxies for.
        /// </summary>
        public LiveMonitorServer ProxyManager
        {
            get
            {
                return m_Server;
            }
        }

        /// <summary>
        /// Occurs when the connection has failed for any reason.
        /// </summary>
        public event NetworkEventHandler Failed;

        /// <summary>
        /// Occurs when the connection has been closed - could be by the client or a socket error.
        /// </summary>
        public event EventHandler Closed;

        /// <summary>
        /// Our serializer for deserializing messages arriving from the network
        /// </summary>
        public NetworkSerializer ReceiveSerializer
        {
            get
            {
                if (m_ReceiveSerializer == null)
                {
                    m_ReceiveSerializer = new NetworkSerializer();
                }

                return m_ReceiveSerializer;
            }
        }

        /// <summary>
        /// This method actually does the socket read.
        /// </summary>
        protected abstract void OnSocketRead(byte[] buffer, int dataLength);

        #endregion

        #region IDisposable Implementation

        /// <summary>
        /// Performs general cleanup of our resources (other then those that need finalization, which we don't have).
        /// </summary>
        /// <remarks>
        /// Only the first call does any work, so calling Dispose multiple times is safe.
        /// </remarks>
        public void Dispose()
        {
            // Only the first call does any work.
            if (m_IsDisposed)
            {
                //We've already disposed, don't bother to do it again.
                return;
            }

            m_IsDisposed = true;

            try
            {
                if (m_TcpStream != null)
                {
                    // Closing the outer stream also closes the NetworkStream beneath it when SSL
                    // is used, because the SslStream does not leave it open.
                    m_TcpStream.Close();
                    m_TcpStream.Dispose();
                }
                ((IDisposable)m_TcpClient).Dispose();
            }
            catch (Exception ex)
            {
                ErrorNotifier.Notify(this, ex);
            }

            GC.SuppressFinalize(this);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Only the first length bytes of buffer are queued. They are copied into m_WriteStream, so
        /// the caller may reuse the array once this returns.
        /// </summary>
        public void Write(byte[] buffer, int length)
        {
            //We optimistically lock
            lock (m_Lock)
            {
                //Append the buffer to the buffer, then move back to where we started...
                long position = m_WriteStream.Position;
                // The data is appended at the end and Position is put back. EnsureWriting takes
                // the whole content with ToArray, whatever Position is.
                m_WriteStream.Position = m_WriteStream.Length;
                m_WriteStream.Write(buffer, 0, length);
                m_WriteStream.Position = position;
            }

            //There's a really small window of time where we'd write here ever other time, but we don't really care - the next stuff
            //will get it out - it's not a leak....
            EnsureWriting();
        }

        public void Write(NetworkPacket networkPacket)
        {
            // The packet is serialized into its own stream so it can be queued as one block under
            // the lock. networkPacket.Length must equal the number of bytes Write produces, since
            // that count is queued.
            var memoryStream = new MemoryStream(networkPacket.Length);
            networkPacket.Write(memoryStream);
            memoryStream.Position = 0;

            Write(memoryStream.ToArray(), networkPacket.Length);
        }

        #endregion

        #region Public Overrides

        /// <summary>
        /// Returns a string representation of the <see cref="NetworkSocketProxy" />.
        /// </summary>
        /// <returns>A <see cref="System.String" /> describing the connection endpoints.</returns>
        public override string ToString()
        {
            try
            {
                // Reading the endpoints can throw once the socket is closed. The catch lets
                // ToString still be used in logging after a failure.
                var remote = (System.Net.IPEndPoint)m_TcpClient.Client.RemoteEndPoint;
                var local = (System.Net.IPEndPoint)m_TcpClient.Client.LocalEndPoint;

                // With SSL the text starts with "Encrypted "; otherwise the prefix is empty.
                string encryption = m_Server.UseSsl?"Encrypted ":string.Empty;

                return string.Format("{4}Socket Proxy from {0}:{1} to {2}:{3}", remote.Address, remote.Port, local.Address, local.Port, encryption);
            }
            catch
            {
                return "Socket Proxy from (Unknown) to (Unknown)";
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Conditionallys performs any processing when a close request is received.
        /// </summary>
        protected virtual void OnClose()
        {
        }

        /// <summary>
        /// Conditionally notifies listeners when a connection has been closed.
        /// </summary>
        protected virtual void OnClosed()
        {
			// The handler is captured under the lock but invoked outside it, so handler code never
			// runs while m_Lock is held. m_Closed makes Closed fire at most once.
			EventHandler closedEvent = null;
			lock (m_Lock)
			{
                //This protects against multiple closings
                if (!m_Closed)
                {
                    m_Closed = true;
					//This prevents a race condition between referencing and disposing
					closedEvent = Closed;
                }
			}
			if (closedEvent != null)
			{
				closedEvent(this, new EventArgs());
			}
        }

        /// <summary>
        /// Notifies listeners when the connection has failed.
        /// </summary>
        protected virtual void OnFailed(string message)
        {
			// Failed fires at most once, before the connection is closed, so handlers run while
			// the streams are still open. Close itself runs on every call.
			NetworkEventHandler failedEvent = null;
			lock (m_Lock)
			{
				if (!m_ConnectionFailed)
				{
					m_ConnectionFailed = true;
					//This prevents a race condition between referencing and disposing
					failedEvent = Failed;
				}
			}
			if (failedEvent != null)
			{
                failedEvent(this, new NetworkEventArgs(message));                
			}

            //Now close the connection.
            Close();
        }

        /// <summary>
        /// Conditionally write out the contents of the write buffer to the network connection.
        /// </summary>
        protected void EnsureWriting()
        {
            //We want to make sure only one thread runs in this block at a time
            byte[] buffer = null;
            // Only one BeginWrite is ever outstanding. The pending bytes are taken and the flag is
            // set in one locked step. Bytes queued during a write stay in m_WriteStream and are
            // sent from the write callback.
            lock (m_Lock)
            {
                if (!m_InAsyncWrite && m_WriteStream.Length > 0)
                {
                    buffer = m_WriteStream.ToArray();

                    // The buffer is emptied right after copying, under the same lock, so no queued
                    // bytes are sent twice or lost.
                    m_WriteStream.SetLength(0);

                    //ok, we're not already writing and we have something to write, so let's do it!
                    m_InAsyncWrite = true;
                }
            }

            // BeginWrite runs outside the lock so a slow start does not block other writers from
            // queueing.
            if (buffer != null)
            {
                //ok, we're not already writing and we have something to write, so let's do it!
                m_TcpStream.BeginWrite(buffer, 0, buffer.Length, ProxySocketWriteCallback, m_TcpStream);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The callback fired when our attempted socket read finishes.
        /// </summary>
        private void ProxySocketReadCallback(IAsyncResult result)
        {
            // After close, dispose or failure the callback returns without EndRead and without
            // starting another read, which ends the read loop.
            lock (m_Lock)
            {
                if (m_Closed || m_IsDisposed || m_ConnectionFailed)
                {
                    return;
                }    
            }

            try
            {
                //Get the buffer we were reading into...
                var buffer = (byte[])result.AsyncState;

                //get the bytes read and store them off, anything we receive, we send out to the other side...
                int bytesRead = m_TcpStream.EndRead(result);

                // A zero-byte read means the remote side closed the connection.
                if (bytesRead == 0)
                {
                    //Nothing left to read so close the connection...
                    Close();
                }
                else
                {
                    //Let subclasses do something.
                    OnSocketRead(buffer, bytesRead);

                    //Start up the next read.
                    var newBuffer = new byte[SocketBufferSize];
                    // A fresh buffer is used so the next read cannot overwrite the one just given
                    // to OnSocketRead.
                    m_TcpStream.BeginRead(newBuffer, 0, newBuffer.Length, ProxySocketReadCallback, newBuffer);
                }
            }
            catch (SocketException ex)
            {
                // Socket errors go only to Failed. Other errors are also logged unless
                // Log.SilentMode is set.
                OnFailed(ex.Message);
            }
            catch (IOException ex)
            {
                //Tends to wrap one of the other exceptions...
                if (ex.InnerException != null && ex.InnerException is SocketException)
                {
                    OnFailed(ex.Message);
                }
                else
                {
                    if (!Log.SilentMode)
                    {
                        Log.RecordException(0, ex, null, "Garvatec.Network.Proxy", true);
                    }
                    OnFailed(ex.Message);
                }
            }
            catch (Exception ex)
            {
                if (!Log.SilentMode)
                {
                    Log.RecordException(0, ex, null, "Garvatec.Network.Proxy", true);
                }
                OnFailed(ex.Message);
            }
        }

        /// <summary>
        /// The callback fired when our attempted socket write finishes.
        /// </summary>
        private void ProxySocketWriteCallback(IAsyncResult result)
        {
            // On a closed proxy this returns with m_InAsyncWrite still set, so EnsureWriting never
            // starts another write.
            lock (m_Lock)
            {
                if (m_Closed || m_IsDisposed || m_ConnectionFailed)
                {
                    return;
                }
            }

            try
            {
                //Get the stream we wrote to.
                var stream = (Stream)result.AsyncState;

                //Indicate the write finished...
                stream.EndWrite(result);

                //Okay - we're free now!

                //We want to make sure only one thread runs at a time
                lock (m_Lock)
                {
                    // The flag is cleared only after EndWrite succeeds. A failed write leaves it
                    // set, which stops further writes.
                    m_InAsyncWrite = false;
                }

                //We could have queued some up while we were in here...
                EnsureWriting();
            }
            catch (SocketException ex)
            {
                OnFailed(ex.Message);
            }
            catch (IOException ex)
            {
                if (ex.InnerException != null && ex.InnerException is SocketException)
                {
                    OnFailed(ex.Message);
                }
                else
                {
                    //Something's really wrong...
                    if (!Log.SilentMode)
                    {
                        Log.RecordException(0, ex, null, "Garvatec.Network.Proxy", true);
                    }
                    OnFailed(ex.Message);
                }
            }
            catch (Exception ex)
            {
                //Something's really wrong...
                if (!Log.SilentMode)
                {
                    Log.RecordException(0, ex, null, "Garvatec.Network.Proxy", true);
                }
                OnFailed(ex.Message);
            }
        }

        #endregion
    }
}
