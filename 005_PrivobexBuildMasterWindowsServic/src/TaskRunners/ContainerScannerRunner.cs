/*
 * Every hour, lists every non-deleted server and starts one subtask, keyed by server id, for each
 * server reporting a Docker or WSL Docker version. RunAsync only dispatches; each subtask in
 * ScanServerAsync waits for the server checker, rebuilds the server's agent, queries Docker
 * through it, and records the containers it found in the database. Shutdown preparation mode skips
 * the whole pass, and servers with neither version string get no subtask.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.TableTypes;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Docker;

namespace Privobex.BuildMaster.Windows.ServiceApplication.TaskRunners;

[DisplayName("Container Scanner")]
[Description("Scans Docker hosts for running containers and gathers information about them.")]
internal sealed class ContainerScannerRunner : TaskRunnerWithSubtasks<int>
{
    public override TimeSpan TimedInterval => TimeSpan.FromHours(1);

    protected override async Task RunAsync(object arguments, CancellationToken cancellationToken)
    {
        if (BuildMasterConfig.Service.ShutdownPreparationEnabled)
        {
            this.LogInformation("Skipping task because Shutdown Preparation mode is currently enabled.");
            return;
        }

        foreach (var server in await DB.Servers_GetServersAsync(deleted_Indicator: YNIndicator.No))
        {
            if (string.IsNullOrEmpty(server.ServerInformation.DockerVersion) && string.IsNullOrEmpty(server.ServerInformation.WslDockerVersion))
            {
                this.LogDebug($"Server {server.Server_Name} (id={server.Server_Id}) does not have Docker; skipping...");
                continue;
            }

            // The lambda captures the loop variable; since C# gives each foreach iteration its own
            // variable, each subtask works on its own server row.
            this.StartSubtask(
                server.Server_Id,
                c => ScanServerAsync(c, server),
                "Scanning for containers on " + server.Server_Name + "...",
                server
            );
        }
    }

    private static async Task ScanServerAsync(SubtaskContext context, Privobex.BuildMaster.Data.Tables.Servers server)
    {
        context.LogInformation($"Scanning for containers on {server.Server_Name} (id={server.Server_Id})...");

        // Awaits the server checker for this server id, honoring the subtask's cancellation token,
        // before the agent is used.
        await ServerCheckerRunner.WaitForServerToBeScannedAsync(server.Server_Id, context.CancellationToken);

        // The agent is rebuilt from the persisted XML on the server row and disposed when the
        // method returns or throws.
        using var agentInfo = Serialization.Persistence.DeserializeFromPersistedObjectXml<BuildMasterAgent>(server.Agent_Configuration);

        // Starts empty so that a server with only a WSL version still reaches the recording step
        // with whatever WSL returns.
        IEnumerable<ContainerInfo> containers = [];
        if (!string.IsNullOrEmpty(server.ServerInformation.DockerVersion))
        {
            var type = agentInfo.GetService<Privobex.Agents.IFileOperationsExecuter>().DirectorySeparator == '\\' ? DockerClientType.Linux : DockerClientType.Default;
            var agentContainers = await new DockerClient(agentInfo, type).GetContainersAsync(context.CancellationToken);
            context.LogInformation($"Found {agentContainers.Count} containers on {server.Server_Name}.");
            containers = containers.Concat(agentContainers);
        }
        // WSL is asked only when the first query yielded nothing: native 0 containers with a WSL
        // version set uses the WSL list, while native 3 means WSL is never queried.
        if (!containers.Any() && !string.IsNullOrEmpty(server.ServerInformation.WslDockerVersion))
        {
            var wslContainers = await new DockerClient(agentInfo, DockerClientType.Wsl).GetContainersAsync(context.CancellationToken);
            context.LogInformation($"Found {wslContainers.Count} Windows containers on {server.Server_Name}.");
            containers = containers.Concat(wslContainers);
        }

        context.LogInformation($"Recording {server.Server_Name} (id={server.Server_Id}) containers in database...");
        // All entries go to the database in one call, with each creation time converted from
        // DateTimeOffset to a UTC DateTime; an empty sequence is still passed when nothing was
        // found.
        await DB.Servers_RecordRunningContainersAsync<ServerContainerEntry>(
            server.Server_Id,
            
            containers.Select(c =>
                new ServerContainerEntry
                {
                        Container_Name = c.Name,
                        Created_Date = c.CreatedDate.UtcDateTime,
                        Image_Digest = c.Digest,
                        Image_Name = c.Image,
                        State_Name = c.State,
                        Status_Text = c.Status
                }
            )
        );

        context.LogInformation($"Server {server.Server_Name} container scan complete.");
    }
}
