using System;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Documentation;
using Privobex.Extensibility.Agents;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// How BuildMaster reaches a server: the agent stored (as persisted XML) in the server's
    /// Agent_Configuration, and the services (file operations, processes…) it offers.
    /// </summary>
    public abstract class BuildMasterAgent : Agent
    {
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

        /// <summary>
        /// An agent of the same server for operations run in an isolated process and/or as another user;
        /// agents that support neither return themselves.
        /// </summary>
        public virtual BuildMasterAgent GetNestedAgent(bool isolated, string userName, SecureString password) => this;
    }
}
