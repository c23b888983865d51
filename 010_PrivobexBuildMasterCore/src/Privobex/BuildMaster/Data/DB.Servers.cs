using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static List<Servers> Servers_GetServers(YNIndicator? includeDeleted = null, YNIndicator? isEnabled = null, YNIndicator? isException = null)
        => Context.Default.Servers_GetServers(includeDeleted, isEnabled, isException);
    public static Task<List<Servers>> Servers_GetServersAsync(YNIndicator? deleted_Indicator = null) => Context.Default.Servers_GetServersAsync(deleted_Indicator);
    public static Outputs.Servers_GetServer Servers_GetServer(int? serverId) => Context.Default.Servers_GetServer(serverId);
    public static Task<Outputs.Servers_GetServer> Servers_GetServerAsync(int? serverId) => Context.Default.Servers_GetServerAsync(serverId);
    public static Servers Servers_GetServerByName(string serverName) => Context.Default.Servers_GetServerByName(serverName);
    public static Task<Servers> Servers_GetServerByNameAsync(string serverName) => Context.Default.Servers_GetServerByNameAsync(serverName);
    public static Outputs.Servers_SearchServers Servers_SearchServers(int? serverRoleId = null, int? environmentId = null) => Context.Default.Servers_SearchServers(serverRoleId, environmentId);
    public static int? Servers_CreateOrUpdateServer(string serverName, string agentConfiguration, YNIndicator? active_Indicator = null, YNIndicator? restricted_Indicator = null,
        string environmentIds = null, string serverRoleIds = null, YNIndicator? logServerErrors_Indicator = null, int? serverId = null)
        => Context.Default.Servers_CreateOrUpdateServer(serverName, agentConfiguration, active_Indicator, restricted_Indicator, environmentIds, serverRoleIds, logServerErrors_Indicator, serverId);
    public static void Servers_DeleteServer(int? serverId) => Context.Default.Servers_DeleteServer(serverId);
    public static Task Servers_DeleteServerAsync(int? serverId) => Context.Default.Servers_DeleteServerAsync(serverId);
    public static Task Servers_UpdateServerStatusAsync(int serverId, string statusCode, string agentVersion, string serverInformationXml)
        => Context.Default.Servers_UpdateServerStatusAsync(serverId, statusCode, agentVersion, serverInformationXml);
    public static List<ServerContainers> Servers_GetContainers(int serverId) => Context.Default.Servers_GetContainers(serverId);
    public static List<ServerContainers_Extended> Servers_GetContainersByDigest(string imageDigest) => Context.Default.Servers_GetContainersByDigest(imageDigest);
    public static Task Servers_RecordRunningContainersAsync<T>(int serverId, IEnumerable<T> containers) => Context.Default.Servers_RecordRunningContainersAsync(serverId, containers);

    partial class Outputs
    {
        /// <summary>The server (one row, or none), its environments and its roles.</summary>
        public sealed class Servers_GetServer
        {
            public List<Servers> Servers { get; init; }
            public List<Environments_Extended> Environments_Extended { get; init; }
            public List<ServerRoles_Extended> ServerRoles_Extended { get; init; }
        }

        /// <summary>The servers found.</summary>
        public sealed class Servers_SearchServers
        {
            public List<Servers> Servers { get; init; }
        }
    }

    partial class Context
    {
        /// <summary>
        /// By name. Deleted servers only with <paramref name="includeDeleted"/> Y; only active (Y)
        /// or inactive (N) ones with <paramref name="isEnabled"/>; only those in (Y) or out of (N)
        /// the error status with <paramref name="isException"/>.
        /// </summary>
        public List<Servers> Servers_GetServers(YNIndicator? includeDeleted = null, YNIndicator? isEnabled = null, YNIndicator? isException = null)
            => this.Rows<Servers>("Servers_GetServers", includeDeleted, isEnabled, isException);
        public Task<List<Servers>> Servers_GetServersAsync(YNIndicator? deleted_Indicator = null) => this.RowsAsync<Servers>("Servers_GetServers", deleted_Indicator, null, null);

        public Outputs.Servers_GetServer Servers_GetServer(int? serverId) => ReadServer(this.Sets("Servers_GetServer", serverId));
        public async Task<Outputs.Servers_GetServer> Servers_GetServerAsync(int? serverId) => ReadServer(await this.SetsAsync("Servers_GetServer", serverId));
        private static Outputs.Servers_GetServer ReadServer(StrongDataReader sets) => new()
        {
            Servers = sets.Read<Servers>().ToList(),
            Environments_Extended = sets.Read<Environments_Extended>().ToList(),
            ServerRoles_Extended = sets.Read<ServerRoles_Extended>().ToList()
        };

        /// <summary>By name, in any case; null when there is none.</summary>
        public Servers Servers_GetServerByName(string serverName) => this.Rows<Servers>("Servers_GetServerByName", serverName).FirstOrDefault();
        public async Task<Servers> Servers_GetServerByNameAsync(string serverName) => (await this.RowsAsync<Servers>("Servers_GetServerByName", serverName)).FirstOrDefault();

        /// <summary>The servers in the role and in the environment; a null one filters nothing.</summary>
        public Outputs.Servers_SearchServers Servers_SearchServers(int? serverRoleId = null, int? environmentId = null)
            => new() { Servers = this.Rows<Servers>("Servers_SearchServers", serverRoleId, environmentId) };

        /// <summary>
        /// Creates (no id) or updates a server and returns its id. On update a null argument keeps
        /// what is stored; a comma-separated list of environment or role ids replaces the server's
        /// environments or roles. A duplicate name is refused.
        /// </summary>
        public int? Servers_CreateOrUpdateServer(string serverName, string agentConfiguration, YNIndicator? active_Indicator = null, YNIndicator? restricted_Indicator = null,
            string environmentIds = null, string serverRoleIds = null, YNIndicator? logServerErrors_Indicator = null, int? serverId = null)
            => this.Scalar<int?>("Servers_CreateOrUpdateServer", serverName, agentConfiguration, active_Indicator, restricted_Indicator, environmentIds, serverRoleIds, logServerErrors_Indicator, serverId);
        public Task<int?> Servers_CreateOrUpdateServerAsync(string serverName, string agentConfiguration, YNIndicator? active_Indicator = null, YNIndicator? restricted_Indicator = null,
            string environmentIds = null, string serverRoleIds = null, YNIndicator? logServerErrors_Indicator = null, int? serverId = null)
            => this.ScalarAsync<int?>("Servers_CreateOrUpdateServer", serverName, agentConfiguration, active_Indicator, restricted_Indicator, environmentIds, serverRoleIds, logServerErrors_Indicator, serverId);

        /// <summary>Removes the server with its memberships, variables, containers and log messages.</summary>
        public void Servers_DeleteServer(int? serverId) => this.Call("Servers_DeleteServer", serverId);
        public Task Servers_DeleteServerAsync(int? serverId) => this.CallAsync("Servers_DeleteServer", serverId);

        /// <summary>Records the status now; a null agent version or server information keeps the stored one.</summary>
        public Task Servers_UpdateServerStatusAsync(int serverId, string statusCode, string agentVersion, string serverInformationXml)
            => this.CallAsync("Servers_UpdateServerStatus", serverId, statusCode, agentVersion, serverInformationXml);

        /// <summary>The server's latest log messages, newest first.</summary>
        public Task<List<LogMessages_Extended>> Servers_GetServerLogsAsync(int serverId, int maxCount) => this.RowsAsync<LogMessages_Extended>("Servers_GetServerLogs", serverId, maxCount);

        public List<ServerContainers> Servers_GetContainers(int serverId) => this.Rows<ServerContainers>("Servers_GetContainers", serverId);
        /// <summary>The containers running the image, with their servers' names.</summary>
        public List<ServerContainers_Extended> Servers_GetContainersByDigest(string imageDigest) => this.Rows<ServerContainers_Extended>("Servers_GetContainersByDigest", imageDigest);

        /// <summary>Replaces the server's recorded containers with these (rows of the ServerContainers columns, sent as JSON).</summary>
        public Task Servers_RecordRunningContainersAsync<T>(int serverId, IEnumerable<T> containers)
            => this.CallAsync("Servers_RecordRunningContainers", serverId, JsonSerializer.Serialize(containers ?? []));
    }
}
