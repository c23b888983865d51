using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Commands;
using Privobex.Agents.Connections;

#nullable enable

namespace Privobex.Agents
{
    /// <summary>
    /// A client of a server's meta agent, the part of the agent that is always there: it tells what the server runs on
    /// and installs or updates the product agents.
    /// </summary>
    public sealed class MetaAgentClient : IDisposable
    {
        private readonly AgentEndpoint? endpoint;
        private PushAgentClientConnection? pushConnection;
        private IAgentCommandChannel? channel;

        /// <summary>A client of the agent that listens at <paramref name="endpoint"/>.</summary>
        public MetaAgentClient(AgentEndpoint endpoint) => this.endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        /// <summary>A client of an agent reached over <paramref name="channel"/> (the meta session of a pull connection).</summary>
        internal MetaAgentClient(IAgentCommandChannel channel, Version? agentVersion)
        {
            this.channel = channel;
            this.MetaServerVersion = agentVersion;
        }

        /// <summary>The version of the agent program, once connected; null when the connection does not tell it.</summary>
        public Version? MetaServerVersion { get; private set; }

        public async Task ConnectAsync(CancellationToken cancellationToken = default)
        {
            if (this.endpoint != null)
            {
                this.pushConnection?.Dispose();
                this.pushConnection = await PushAgentClientConnection.ConnectAsync(this.endpoint, cancellationToken).ConfigureAwait(false);
                this.channel = this.pushConnection;
                this.MetaServerVersion = this.pushConnection.ServerVersion;
            }
            else
            {
                await this.Channel.ExecuteCommandAsync(new HostedProcessHealthCheckCommand(), cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<MetaAgentEnvironmentInfo> GetEnvironmentInfoAsync(CancellationToken cancellationToken)
        {
            return (MetaAgentEnvironmentInfo)(await this.Channel.ExecuteCommandAsync(new GetMetaAgentEnvironmentInfoCommand(), cancellationToken).ConfigureAwait(false))!;
        }

        /// <summary>
        /// Installs <paramref name="package"/> as the agent of <paramref name="agentType"/> (and instance), with the
        /// extension files at <paramref name="updateExtensions"/>, and deletes the extensions named in <paramref name="deleteExtensions"/>.
        /// </summary>
        public async Task UpdateAgentAsync(AgentType agentType, AgentUpdatePackage package, IEnumerable<string> updateExtensions, IEnumerable<string> deleteExtensions, string? instanceId, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(package);
            var command = new UpdateAgentCommand
            {
                AgentType = agentType,
                InstanceId = instanceId,
                Assemblies = package.Files.Select(f => new UpdateAgentCommand.UpdateFile(f.Name, f.LastWriteTimeUtc, f.Open())).ToArray(),
                Extensions = (updateExtensions ?? []).Select(p => new UpdateAgentCommand.UpdateFile(Path.GetFileName(p), File.GetLastWriteTimeUtc(p), File.OpenRead(p))).ToArray(),
                DeleteExtensions = (deleteExtensions ?? []).ToArray()
            };
            try
            {
                await this.Channel.ExecuteCommandAsync(command, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                command.Dispose();
            }
        }

        public void Dispose() => this.pushConnection?.Dispose();

        private IAgentCommandChannel Channel => this.channel ?? throw new InvalidOperationException("The client is not connected.");
    }
}
