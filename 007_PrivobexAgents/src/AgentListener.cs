/*
 * Accepts TCP connections for agents and takes each one through a handshake before handing it to
 * message processing. WaitForConnectionsAsync loops, turning each accepted TcpClient into a
 * connection through CreateConnection, then starts ProcessIncomingConnection without awaiting it,
 * so a slow handshake doesn't hold up accepting. At most MaxConcurrentHandshakes handshakes run at
 * once, each bounded by HandshakeTimeout, and a connection that fails any step is disposed.
 * Disposing stops the TcpListener, which ends the accept loop. Derived classes supply the
 * connection type, the limits, logging, and the work after the handshake.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Connections;

namespace Privobex.Agents
{
    internal abstract class AgentListener<TConnection> : IDisposable
        where TConnection : AgentConnection, IIncomingConnection
    {
        private readonly TcpListener tcpListener;
        private readonly object handshakeCountLock = new object();
        /// <summary>
        /// Number of handshakes currently running; it is changed only under handshakeCountLock.
        /// </summary>
        private volatile int handshakesInProgress;
        private bool disposed;

        protected AgentListener(IPAddress address, int port)
        {
            this.tcpListener = new TcpListener(address, port);
        }

        public bool IsStarted { get; private set; }

        public async Task WaitForConnectionsAsync()
        {
            // Only one accept loop can run at a time; a second call throws while IsStarted is set.
            if (this.IsStarted)
                throw new InvalidOperationException("Already started.");
            this.IsStarted = true;

            this.LogInfo("Listening for connections...");
            this.tcpListener.Start();

            while (this.IsStarted)
            {
                try
                {
                    var channel = await this.AcceptConnectionAsync().ConfigureAwait(false);

                    this.LogInfo("Connection request from " + channel.TcpEndPoint?.ToString());
                    this.ProcessIncomingConnection(channel);
                }
                catch (Exception ex)
                {
                    // After the listener is stopped, the pending accept ends with
                    // ObjectDisposedException, and HandleEndAcceptTcpClient turns that into a
                    // cancelled task, which ends the loop. Any other error is logged and the loop
                    // keeps accepting.
                    if (ex is OperationCanceledException || ex is ObjectDisposedException)
                    {
                        // listener stopped
                        this.IsStarted = false;
                        break;
                    }

                    this.LogError("Unable to establish connection: " + ex.Message);
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs its work only once; errors from stopping the TcpListener are ignored.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    try
                    {
                        this.tcpListener.Stop();
                    }
                    catch
                    {
                    }
                }

                this.disposed = true;
            }
        }

        /// <summary>
        /// Runs detached from the accept loop. Checking the count and reserving a slot happen
        /// together under the lock. For example, with a limit of 10, the eleventh concurrent
        /// connection is disposed without any handshake.
        /// </summary>
        private async void ProcessIncomingConnection(TConnection channel)
        {
            // only allow a certain number of handshake operations at a time
            lock (this.handshakeCountLock)
            {
                if (this.handshakesInProgress >= this.MaxConcurrentHandshakes)
                {
                    this.LogError($"Exceeded maximum number of concurrent handshakes. Connection from {channel.TcpEndPoint} dropped.");

                    try { channel.Dispose(); } catch { }
                    return;
                }

                this.handshakesInProgress++;
            }

            try
            {
                // Returns control to the accept loop at once, so the handshake work doesn't delay
                // the next accept.
                await Task.Yield();

                // One timeout covers both the handshake receive and OnHandshakeReceivedAsync
                // together.
                using (var cts = new CancellationTokenSource(this.HandshakeTimeout))
                {
                    try
                    {
                        // receive and validate handshake
                        await channel.ReceiveHandshakeAsync(cts.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        this.LogError($"Bad handshake from {channel.TcpEndPoint}: " + ex.ToString());

                        try { channel.Dispose(); } catch { }
                        return;
                    }

                    try
                    {
                        // additional handshake handling
                        await this.OnHandshakeReceivedAsync(channel, cts.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        this.LogError($"Error sending handshake response to {channel.TcpEndPoint}: " + ex.ToString());

                        try { channel.Dispose(); } catch { }
                        return;
                    }

                    this.LogInfo("Connection established with " + channel.TcpEndPoint?.ToString());
                }
            }
            finally
            {
                // return concurrency count
                lock (this.handshakeCountLock)
                    this.handshakesInProgress--;
            }

            // The finally releases the slot on every exit, including failures. It happens before
            // this point, so the limit counts handshakes in progress, not open connections.
            await this.ProcessIncomingMessagesAsync(channel).ConfigureAwait(false);
        }
        /// <summary>
        /// Wraps the callback-based accept in a task, which HandleEndAcceptTcpClient completes with
        /// a connection, a cancellation or the error.
        /// </summary>
        private Task<TConnection> AcceptConnectionAsync()
        {
            var tcs = new TaskCompletionSource<TConnection>();
            this.tcpListener.BeginAcceptTcpClient(this.HandleEndAcceptTcpClient, tcs);
            return tcs.Task;
        }
        private void HandleEndAcceptTcpClient(IAsyncResult result)
        {
            var tcs = (TaskCompletionSource<TConnection>)result.AsyncState!;
            try
            {
                var tcpClient = this.tcpListener.EndAcceptTcpClient(result);
                // An exception thrown by CreateConnection also reaches the task, through the
                // general catch below.
                tcs.TrySetResult(this.CreateConnection(tcpClient));
            }
            catch (ObjectDisposedException)
            {
                tcs.TrySetCanceled();
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        }

        public abstract TimeSpan HandshakeTimeout { get; }
        public abstract int MaxConcurrentHandshakes { get; }

        protected abstract void LogDebug(string message);
        protected abstract void LogInfo(string message);
        protected abstract void LogError(string message);

        protected abstract TConnection CreateConnection(TcpClient tcpClient);
        protected abstract Task OnHandshakeReceivedAsync(TConnection channel, CancellationToken cancellationToken);
        protected abstract Task ProcessIncomingMessagesAsync(TConnection channel);
    }
}
