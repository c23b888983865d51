using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Agents.Connections;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    /// <summary>
    /// The agent listener: agents that cannot be reached (pull agents) connect to it over TLS and say who they are; a
    /// connection that <see cref="ValidateConnectionAsync"/> accepts is kept, and <see cref="GetAgent"/> and
    /// <see cref="GetMetaAgent"/> send commands to that agent over it.
    /// </summary>
    public abstract class PrivobexPullAgentServer : IDisposable
    {
        private readonly Listener listener;
        private readonly ConcurrentDictionary<PullAgentHostIdentifier, PullConnection> agents = new();

        protected PrivobexPullAgentServer(IPAddress address, int port) => this.listener = new Listener(this, address, port);

        public bool IsStarted => this.listener.IsStarted;

        /// <summary>Starts listening; connections are handled in the background until the server is disposed.</summary>
        public void Start()
        {
            var listening = this.listener.WaitForConnectionsAsync();
            if (listening.IsFaulted)
                listening.GetAwaiter().GetResult();
        }

        /// <summary>A client of the product agent of the connected agent <paramref name="hostIdentifier"/>; connect it to open its session.</summary>
        public PrivobexAgentClient GetAgent(AgentType agentType, PullAgentHostIdentifier hostIdentifier)
        {
            var connection = this.GetConnection(hostIdentifier);
            var endPoint = connection.EndPoint as IPEndPoint;
            var endpoint = new AgentEndpoint(endPoint?.Address.ToString() ?? "<listener>", endPoint?.Port ?? 1, null, connection.Inner.UniqueId);
            return new PrivobexAgentClient(agentType, connection.Inner, endpoint, null);
        }
        /// <summary>A client of the meta agent of the connected agent <paramref name="hostIdentifier"/>.</summary>
        public MetaAgentClient GetMetaAgent(PullAgentHostIdentifier hostIdentifier) => new(this.GetConnection(hostIdentifier).Inner.GetChannel(0));

        public abstract void Log(IMessage message);

        public void Dispose()
        {
            this.listener.Dispose();
            foreach (var agent in this.agents.Values)
                agent.Inner.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>The certificate that the listener presents to agents.</summary>
        protected abstract X509Certificate GetCertificate();
        /// <summary>Throws when the agent that connected must not be accepted.</summary>
        protected abstract Task ValidateConnectionAsync(PullAgentHostIdentifier hostIdentifier, IPullConnection connection, CancellationToken cancellationToken);
        protected virtual void OnConnectionReceived(IPullConnection connection)
        {
        }
        protected virtual void OnDisconnected(IPullConnection connection)
        {
        }

        private PullConnection GetConnection(PullAgentHostIdentifier hostIdentifier)
        {
            ArgumentNullException.ThrowIfNull(hostIdentifier);
            if (this.agents.TryGetValue(hostIdentifier, out var connection) && connection.Inner.IsConnected)
                return connection;

            throw new AgentConnectionException(AgentConnectionError.CouldNotConnect, "The agent is not connected to the agent listener.");
        }

        private sealed class PullConnection(PullAgentServerConnection inner) : IPullConnection
        {
            public PullAgentServerConnection Inner { get; } = inner;
            public EndPoint EndPoint => this.Inner.TcpEndPoint;
            public bool TryGetValue(string name, out object value) => this.Inner.TryGetValue(name, out value);
            public void SetValue(string name, object value) => this.Inner.SetValue(name, value);
        }

        private sealed class Listener(PrivobexPullAgentServer server, IPAddress address, int port) : AgentListener<PullAgentServerConnection>(address, port)
        {
            private readonly ConcurrentDictionary<PullAgentServerConnection, PullConnection> connections = new();

            public override TimeSpan HandshakeTimeout => TimeSpan.FromSeconds(30);
            public override int MaxConcurrentHandshakes => 50;

            protected override void LogDebug(string message) => server.Log(new LogMessageEventArgs(MessageLevel.Debug, message));
            protected override void LogInfo(string message) => server.Log(new LogMessageEventArgs(MessageLevel.Information, message));
            protected override void LogError(string message) => server.Log(new LogMessageEventArgs(MessageLevel.Error, message));

            protected override PullAgentServerConnection CreateConnection(TcpClient tcpClient)
            {
                var connection = new PullAgentServerConnection(tcpClient, server.GetCertificate);
                var wrapper = new PullConnection(connection);
                this.connections[connection] = wrapper;
                connection.Disconnected += (_, _) => this.connections.TryRemove(connection, out _);
                server.OnConnectionReceived(wrapper);
                return connection;
            }
            protected override async Task OnHandshakeReceivedAsync(PullAgentServerConnection channel, CancellationToken cancellationToken)
            {
                var wrapper = this.connections[channel];
                var hostIdentifier = new PullAgentHostIdentifier(channel.UniqueId);
                try
                {
                    await server.ValidateConnectionAsync(hostIdentifier, wrapper, cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    this.connections.TryRemove(channel, out _);
                    await channel.RefuseAsync(AgentConnectionError.ConnectionRefused).ConfigureAwait(false);
                    throw;
                }

                await channel.AcceptAsync(cancellationToken).ConfigureAwait(false);
                if (server.agents.TryGetValue(hostIdentifier, out var older) && older != wrapper)
                    older.Inner.Dispose();
                server.agents[hostIdentifier] = wrapper;
            }
            protected override async Task ProcessIncomingMessagesAsync(PullAgentServerConnection channel)
            {
                var wrapper = this.connections[channel];
                using (channel)
                {
                    await channel.ProcessMessagesAsync().ConfigureAwait(false);
                    server.agents.TryRemove(new(new PullAgentHostIdentifier(channel.UniqueId), wrapper));
                    this.connections.TryRemove(channel, out _);
                    server.OnDisconnected(wrapper);
                }
            }
        }
    }
}
