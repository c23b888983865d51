using System;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Documentation;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// How BuildMaster reaches a server: the agent stored (as persisted XML) in the server's
    /// Agent_Configuration, and the services (file operations, processes…) it offers.
    /// </summary>
    public abstract class BuildMasterAgent : IDisposable
    {
        private bool disposed;

        /// <summary>True when the agent can run operations in an isolated process.</summary>
        public virtual bool SupportsIsolation => false;
        /// <summary>True when the agent can run operations as another user.</summary>
        public virtual bool SupportsImpersonation => false;

        /// <summary>The agent of the server with this id; throws when there is no such server.</summary>
        public static BuildMasterAgent Create(int serverId)
        {
            var server = DB.Servers_GetServer(serverId).Servers.FirstOrDefault() ?? throw new ArgumentException($"Server {serverId} was not found.", nameof(serverId));
            return Create(server);
        }
        /// <summary>The agent stored in the server's configuration.</summary>
        public static BuildMasterAgent Create(Servers server)
        {
            ArgumentNullException.ThrowIfNull(server);
            return Persistence.DeserializeFromPersistedObjectXml<BuildMasterAgent>(server.Agent_Configuration, true)
                ?? throw new InvalidOperationException($"Server {server.Server_Name} has no agent configured.");
        }

        public abstract RichDescription GetDescription();
        /// <summary>The description of this agent as the agent of <paramref name="server"/>.</summary>
        public virtual RichDescription GetDescription(Servers server) => this.GetDescription();

        /// <summary>The service of type <typeparamref name="TService"/>; throws when the agent does not offer it.</summary>
        public TService GetService<TService>() where TService : class
            => this.TryGetService<TService>() ?? throw new NotSupportedException($"The agent does not provide {typeof(TService).Name}.");
        /// <summary>The service of type <typeparamref name="TService"/>, or null when the agent does not offer it.</summary>
        public TService TryGetService<TService>() where TService : class
        {
            ObjectDisposedException.ThrowIf(this.disposed, this);
            return this.GetAgentServiceInternal(typeof(TService)) as TService;
        }
        public Task<TService> GetServiceAsync<TService>() where TService : class => Task.Run(this.GetService<TService>);

        /// <summary>
        /// An agent of the same server for operations run in an isolated process and/or as another user;
        /// agents that support neither return themselves.
        /// </summary>
        public virtual BuildMasterAgent GetNestedAgent(bool isolated, string userName, SecureString password) => this;

        public void Dispose()
        {
            if (!this.disposed)
            {
                this.Dispose(true);
                this.disposed = true;
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>The service of this type, or null when the agent does not offer it.</summary>
        protected abstract object GetAgentServiceInternal(Type service);

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
