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
        private readonly ConcurrentDictionary<PullAgentHostIdentifier, PullAgentServerConnection> agents = new();

        protected PrivobexPullAgentServer(IPAddress address, int port) => this.listener = new Listener(this, address, port);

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
            var endPoint = connection.TcpEndPoint as IPEndPoint;
            var endpoint = new AgentEndpoint(endPoint?.Address.ToString() ?? "<listener>", endPoint?.Port ?? 1, null, connection.UniqueId);
            return new PrivobexAgentClient(agentType, connection, endpoint, null);
        }
        /// <summary>A client of the meta agent of the connected agent <paramref name="hostIdentifier"/>.</summary>
        public MetaAgentClient GetMetaAgent(PullAgentHostIdentifier hostIdentifier)
        {
            var connection = this.GetConnection(hostIdentifier);
            return new(connection.GetChannel(0), connection.AgentVersion);
        }

        public abstract void Log(IMessage message);

        public void Dispose()
        {
            this.listener.Dispose();
            foreach (var agent in this.agents.Values)
                agent.Dispose();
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

        private PullAgentServerConnection GetConnection(PullAgentHostIdentifier hostIdentifier)
        {
            ArgumentNullException.ThrowIfNull(hostIdentifier);
            if (this.agents.TryGetValue(hostIdentifier, out var connection) && connection.IsConnected)
                return connection;

            throw new AgentConnectionException(AgentConnectionError.CouldNotConnect, "The agent is not connected to the agent listener.");
        }

        /// <summary>The listener's view of a connection; the values it keeps are the connection's own.</summary>
        private sealed class PullConnection(PullAgentServerConnection inner) : IPullConnection
        {
            public PullAgentServerConnection Inner { get; } = inner;
            public EndPoint EndPoint => this.Inner.TcpEndPoint;
            public bool TryGetValue(string name, out object value) => this.Inner.TryGetValue(name, out value);
            public void SetValue(string name, object value) => this.Inner.SetValue(name, value);
        }

        private sealed class Listener(PrivobexPullAgentServer server, IPAddress address, int port) : AgentListener<PullAgentServerConnection>(address, port)
        {
            public override TimeSpan HandshakeTimeout => TimeSpan.FromSeconds(30);
            public override int MaxConcurrentHandshakes => 50;

            protected override void LogDebug(string message) => server.Log(new LogMessageEventArgs(MessageLevel.Debug, message));
            protected override void LogInfo(string message) => server.Log(new LogMessageEventArgs(MessageLevel.Information, message));
            protected override void LogError(string message) => server.Log(new LogMessageEventArgs(MessageLevel.Error, message));

            protected override PullAgentServerConnection CreateConnection(TcpClient tcpClient)
            {
                var connection = new PullAgentServerConnection(tcpClient, server.GetCertificate);
                server.OnConnectionReceived(new PullConnection(connection));
                return connection;
            }
            protected override async Task OnHandshakeReceivedAsync(PullAgentServerConnection channel, CancellationToken cancellationToken)
            {
                var hostIdentifier = new PullAgentHostIdentifier(channel.UniqueId);
                try
                {
                    await server.ValidateConnectionAsync(hostIdentifier, new PullConnection(channel), cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    await channel.RefuseAsync(AgentConnectionError.ConnectionRefused).ConfigureAwait(false);
                    throw;
                }

                await channel.AcceptAsync(cancellationToken).ConfigureAwait(false);
                if (server.agents.TryGetValue(hostIdentifier, out var older) && older != channel)
                    older.Dispose();
                server.agents[hostIdentifier] = channel;
            }
            protected override async Task ProcessIncomingMessagesAsync(PullAgentServerConnection channel)
            {
                using (channel)
                {
                    await channel.ProcessMessagesAsync().ConfigureAwait(false);
                    server.agents.TryRemove(new(new PullAgentHostIdentifier(channel.UniqueId), channel));
                    try
                    {
                        server.OnDisconnected(new PullConnection(channel));
                    }
                    catch (Exception ex)
                    {
                        // this runs on the listener's own task, where nothing else would see the error
                        server.Log(new LogMessageEventArgs(MessageLevel.Error, $"Error recording the disconnection of {channel.TcpEndPoint}: {ex.Message}", exception: ex));
                    }
                }
            }
        }
    }
}
