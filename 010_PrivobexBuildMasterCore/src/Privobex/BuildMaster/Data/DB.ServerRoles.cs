using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static List<ServerRoles_Extended> ServerRoles_GetServerRoles() => Context.Default.ServerRoles_GetServerRoles();
    public static Task<List<ServerRoles_Extended>> ServerRoles_GetServerRolesAsync() => Context.Default.ServerRoles_GetServerRolesAsync();
    public static ServerRoles_Extended ServerRoles_GetServerRole(int? serverRoleId) => Context.Default.ServerRoles_GetServerRole(serverRoleId);
    public static List<ServerRolesEnvironments_Merged> ServerRoles_GetServerRolesEnvironments(int? environmentId, int? serverId) => Context.Default.ServerRoles_GetServerRolesEnvironments(environmentId, serverId);
    public static int? ServerRoles_CreateOrUpdateServerRole(string serverRoleName, string serverIds, int? serverId) => Context.Default.ServerRoles_CreateOrUpdateServerRole(serverRoleName, serverIds, serverId);
    public static void ServerRoles_DeleteServerRole(int? serverRoleId) => Context.Default.ServerRoles_DeleteServerRole(serverRoleId);

    partial class Context
    {
        /// <summary>By name.</summary>
        public List<ServerRoles_Extended> ServerRoles_GetServerRoles() => this.Rows<ServerRoles_Extended>("ServerRoles_GetServerRoles");
        public Task<List<ServerRoles_Extended>> ServerRoles_GetServerRolesAsync() => this.RowsAsync<ServerRoles_Extended>("ServerRoles_GetServerRoles");

        public ServerRoles_Extended ServerRoles_GetServerRole(int? serverRoleId) => this.Rows<ServerRoles_Extended>("ServerRoles_GetServerRole", serverRoleId).FirstOrDefault();
        public async Task<ServerRoles_Extended> ServerRoles_GetServerRoleAsync(int? serverRoleId) => (await this.RowsAsync<ServerRoles_Extended>("ServerRoles_GetServerRole", serverRoleId)).FirstOrDefault();

        /// <summary>The roles that have a server in the environment; all of them for a null environment.</summary>
        public List<ServerRoles_Extended> ServerRoles_SearchServerRoles(int? environmentId) => this.Rows<ServerRoles_Extended>("ServerRoles_SearchServerRoles", environmentId);

        /// <summary>Which environments the roles' servers are in, for the environment and the role (<paramref name="serverId"/>) given; null filters nothing.</summary>
        public List<ServerRolesEnvironments_Merged> ServerRoles_GetServerRolesEnvironments(int? environmentId, int? serverId)
            => this.Rows<ServerRolesEnvironments_Merged>("ServerRoles_GetServerRolesEnvironments", environmentId, serverId);

        public Task<List<ServerRoleServers>> ServerRoles_GetServerRoleServersAsync() => this.RowsAsync<ServerRoleServers>("ServerRoles_GetServerRoleServers");

        /// <summary>
        /// Creates (no id) or updates the role <paramref name="serverId"/> and returns its id; a
        /// null name keeps the stored one, a comma-separated list of server ids replaces the role's
        /// servers. A duplicate name is refused.
        /// </summary>
        public int? ServerRoles_CreateOrUpdateServerRole(string serverRoleName, string serverIds, int? serverId)
            => this.Scalar<int?>("ServerRoles_CreateOrUpdateServerRole", serverRoleName, serverIds, serverId);
        public Task<int?> ServerRoles_CreateOrUpdateServerRoleAsync(string serverRoleName, string serverIds, int? serverId)
            => this.ScalarAsync<int?>("ServerRoles_CreateOrUpdateServerRole", serverRoleName, serverIds, serverId);

        /// <summary>Removes the role with its server memberships and variables.</summary>
        public void ServerRoles_DeleteServerRole(int? serverRoleId) => this.Call("ServerRoles_DeleteServerRole", serverRoleId);
        public Task ServerRoles_DeleteServerRoleAsync(int? serverRoleId) => this.CallAsync("ServerRoles_DeleteServerRole", serverRoleId);
    }
}
