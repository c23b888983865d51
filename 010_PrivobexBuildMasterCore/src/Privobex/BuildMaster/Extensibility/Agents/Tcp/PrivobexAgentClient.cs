using System;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Agents.Commands;
using Privobex.Agents.Commands.Product;
using Privobex.Agents.Connections;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    /// <summary>
    /// A client of a product agent (BuildMaster's, or whichever the server hosts) on a server with the Privobex agent:
    /// connected to the agent at an endpoint (push), or over the connection that the agent opened to the agent listener
    /// (pull), where it has a session of its own.
    /// </summary>
    public sealed class PrivobexAgentClient : IRemoteMethodExecuter, IRemoteJobExecuter, IDisposable
    {
        private readonly AgentType agentType;
        private readonly string instanceId;
        private readonly PullAgentServerConnection pullConnection;
        private PushAgentClientConnection pushConnection;
        private IAgentCommandChannel channel;
        private int sessionId;
        private bool disposed;

        /// <summary>A client of the agent that listens at <paramref name="endpoint"/>.</summary>
        public PrivobexAgentClient(AgentType agentType, AgentEndpoint endpoint, string instanceId)
        {
            this.agentType = agentType;
            this.Endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            this.instanceId = instanceId;
        }
        /// <summary>A client of the agent that opened <paramref name="connection"/> to the agent listener.</summary>
        internal PrivobexAgentClient(AgentType agentType, PullAgentServerConnection connection, AgentEndpoint endpoint, string instanceId)
        {
            this.agentType = agentType;
            this.pullConnection = connection;
            this.Endpoint = endpoint;
            this.instanceId = instanceId;
        }

        public AgentEndpoint Endpoint { get; }
        /// <summary>The protocol version of the connection, once connected.</summary>
        public int? ProtocolVersion { get; private set; }
        /// <summary>The version of the agent program, when the connection tells it.</summary>
        public Version MetaServerVersion { get; private set; }
        /// <summary>What the agent's server runs on; read when connecting.</summary>
        public AgentEnvironmentInfo EnvironmentInfo { get; private set; }

        /// <summary>
        /// Connects (again) and tells the agent which product, instance and user the commands are for; throws
        /// <see cref="AgentUnavailableException"/> when the server does not host that product's agent.
        /// </summary>
        public async Task ConnectAsync(bool isolated = false, string userName = null, SecureString password = null, CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(this.disposed, this);
            if (this.pullConnection == null)
            {
                this.pushConnection?.Dispose();
                this.pushConnection = await PushAgentClientConnection.ConnectAsync(this.Endpoint, cancellationToken).ConfigureAwait(false);
                this.channel = this.pushConnection;
                this.MetaServerVersion = this.pushConnection.ServerVersion;
                this.ProtocolVersion = AgentProtocolVersions.Agent2;
                await this.channel.ExecuteCommandAsync(new SetConnectionContextCommand { Product = this.agentType, InstanceId = this.instanceId, Isolated = isolated, UserName = userName, Password = password }, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await this.EndSessionAsync().ConfigureAwait(false);
                this.sessionId = (int)await this.pullConnection.GetChannel(0).ExecuteCommandAsync(new CreateSessionCommand { Product = this.agentType, InstanceId = this.instanceId, Isolated = isolated, UserName = userName, Password = password }, cancellationToken).ConfigureAwait(false);
                this.channel = this.pullConnection.GetChannel(this.sessionId);
                this.MetaServerVersion = this.pullConnection.AgentVersion;
                this.ProtocolVersion = AgentProtocolVersions.PullAgent1;
            }

            this.EnvironmentInfo = (AgentEnvironmentInfo)await this.channel.ExecuteCommandAsync(new GetAgentEnvironmentInfoCommand(), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>What the product agent has installed, to tell whether it needs an update.</summary>
        public async Task<HostedAgentStatus> GetAgentStatusAsync(CancellationToken cancellationToken = default)
        {
            return (HostedAgentStatus)await this.Channel.ExecuteCommandAsync(new GetHostedAgentStatusCommand { AgentType = this.agentType, InstanceId = this.instanceId }, cancellationToken).ConfigureAwait(false);
        }

        public IRemoteProcess CreateProcess(RemoteProcessStartInfo startInfo) => new RemoteAgentProcess(this.Channel, startInfo);

        public async Task<object> ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(job);
            var command = new ExecuteJobCommand { Job = job };
            command.ProcessData = command.OnData;
            return await this.Channel.ExecuteCommandAsync(command, cancellationToken).ConfigureAwait(false);
        }

        public Task<object> InvokeMethodAsync(MethodBase method, object instance, object[] parameters)
        {
            ArgumentNullException.ThrowIfNull(method);
            return this.Channel.ExecuteCommandAsync(InvokeMethodCommand.Create(method, instance, parameters));
        }

        /// <summary>Sends a command of the product agent and returns its response.</summary>
        internal Task<object> ExecuteCommandAsync(AgentCommand command, CancellationToken cancellationToken = default) => this.Channel.ExecuteCommandAsync(command, cancellationToken);

        public void Dispose()
        {
            if (this.disposed)
                return;

            this.disposed = true;
            this.pushConnection?.Dispose();
            _ = this.EndSessionAsync();
        }

        private IAgentCommandChannel Channel => this.channel ?? throw new InvalidOperationException("The client is not connected.");

        private async Task EndSessionAsync()
        {
            if (this.pullConnection == null || this.sessionId == 0)
                return;

            int id = this.sessionId;
            this.sessionId = 0;
            this.channel = null;
            try
            {
                await this.pullConnection.GetChannel(0).ExecuteCommandAsync(new TerminateSessionCommand { SessionId = id }).ConfigureAwait(false);
            }
            catch (AgentConnectionException)
            {
                // the agent is gone, and its sessions with it
            }
        }
    }
}
