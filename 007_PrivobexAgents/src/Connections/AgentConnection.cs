/*
 * Base class for agent connections. It owns the underlying stream, tracks whether the channel is
 * connected and whether it has been disposed, and raises Disconnected for subclasses through
 * OnDisconnected.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Privobex.Agents.Connections;

namespace Privobex.Agents.Connections
{
    internal abstract class AgentConnection : IDisposable
    {
        protected AgentConnection(Stream stream)
        {
            // A null stream is rejected here, so Stream is non-null unless a subclass replaces it.
            this.Stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        internal static readonly Guid ProtocolGuid = new Guid("6CEBD24E-4AF7-4A13-B9AF-81D3DFC644BE");

        public event EventHandler<AgentDisconnectedEventArgs> Disconnected;

        public bool IsConnected { get; protected set; }
        public Stream Stream { get; protected set; }

        protected bool Disposed { get; private set; }

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Dispose calls after the first are ignored, so the stream is disposed only once.
            if (!this.Disposed)
            {
                if (disposing)
                {
                    this.Stream.Dispose();
                }
                this.Disposed = true;
            }
        }
        protected virtual void OnDisconnected(bool graceful)
        {
            // graceful is passed through to handlers; PullAgentConnection passes true when the
            // peer closes between messages.
            this.Disconnected?.Invoke(this, new AgentDisconnectedEventArgs(graceful));
        }
    }
}
