/*
 * Holds a server's id, name, restricted flag and Docker availability, read from a server row,
 * together with its agent deserialized from the stored XML configuration. Lookups by id or by
 * case-insensitive name search the servers fetched with YNIndicator.Yes and return null when none
 * match. WithDifferentAgent copies every value except the agent. The agent's file-operations
 * service is used to find the base working directory and to delete an execution's temporary
 * directory.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.Serialization;

#nullable enable

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter;

internal sealed class ServerInfo
{
    private ServerInfo(Servers server, BuildMasterAgent agent)
    {
        this.ServerId = server.Server_Id;
        this.ServerName = server.Server_Name;
        this.Agent = agent;
        this.IsEnvironmentRestricted = (bool)server.Restricted_Indicator;
        // ServerInformation is expected to be present. Docker counts as available when its version
        // string is non-empty.
        this.HasDocker = !string.IsNullOrEmpty(server.ServerInformation!.DockerVersion);
        this.HasWslDocker = !string.IsNullOrEmpty(server.ServerInformation!.WslDockerVersion);
    }
    private ServerInfo(ServerInfo server, BuildMasterAgent agent)
    {
        this.ServerId = server.ServerId;
        this.ServerName = server.ServerName;
        this.Agent = agent;
        this.IsEnvironmentRestricted = server.IsEnvironmentRestricted;
        this.HasDocker = server.HasDocker;
        this.HasWslDocker = server.HasWslDocker;
    }

    public int ServerId { get; }
    public string ServerName { get; }
    public BuildMasterAgent Agent { get; }
    public bool IsEnvironmentRestricted { get; }
    public bool HasDocker { get; }
    public bool HasWslDocker { get; }

    public string GetBaseWorkingDirectory() => FileOperationsExecuter.GetBaseWorkingDirectory(this.Agent.GetService<IFileOperationsExecuter>());

    /// <summary>
    /// Deletes "_E" plus the execution id under the base working directory, so execution 42 removes
    /// "&lt;base&gt;/_E42". Every failure, including getting the service, is logged as a warning
    /// and not thrown. The path in that warning is empty if the failure came before the path was
    /// built.
    /// </summary>
    public async Task DeleteExecutionTempDirectoryAsync(int executionId, ILogSink? logger)
    {
        string? executionDirectory = null;
        try
        {
            // Task.Yield hands the task back to the caller before the synchronous directory work
            // starts.
            await Task.Yield();

            var fileOps = this.Agent.GetService<IFileOperationsExecuter>();
            executionDirectory = PathEx.Combine(FileOperationsExecuter.GetBaseWorkingDirectory(fileOps), "_E" + executionId);

            logger?.LogDebug($"Deleting {executionDirectory} on {this.ServerName}...");
            FileOperationsExecuter.DeleteDirectories(fileOps, [executionDirectory]);

            logger?.LogDebug($"{executionDirectory} on {this.ServerName} deleted.");
        }
        catch (Exception ex)
        {
            logger?.LogWarning($"Could not clean temporary directory {executionDirectory} on {this.ServerName}: {ex}");
        }
    }

    public ServerInfo WithDifferentAgent(BuildMasterAgent agent) => new(this, agent);

    public static ServerInfo? GetServerInfo(int serverId)
    {
        var server = DB.Context.Default.Servers_GetServers(YNIndicator.Yes).FirstOrDefault(s => s.Server_Id == serverId);
        if (server == null)
            return null;

        return GetServerInfo(server);
    }
    public static ServerInfo? GetServerInfo(string serverName)
    {
        // Names compare case-insensitively, and the first match is used.
        var server = DB.Context.Default.Servers_GetServers(YNIndicator.Yes).FirstOrDefault(s => string.Equals(s.Server_Name, serverName, StringComparison.OrdinalIgnoreCase));
        if (server == null)
            return null;

        return GetServerInfo(server);
    }
    public static ServerInfo GetServerInfo(Servers server)
    {
        var agent = Persistence.DeserializeFromPersistedObjectXml<BuildMasterAgent>(server.Agent_Configuration, true);
        return new ServerInfo(server, agent);
    }
}
#nullable disable
