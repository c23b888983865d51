/*
 * Runs an hourly background check of every server's agent, recording each server's status,
 * operating system and Docker versions in the database, and installing agent updates where needed.
 * RunAsync loads the server list and hands each server to CheckAgentAsync. That method picks a
 * check by agent type: Privobex TCP or pull agents, SSH, PowerShell, or a fallback for the rest.
 * For Privobex agents, the check compares the agent's content digest and extension files with the
 * local ones and pushes an update package through the meta agent. Every check adds the server id
 * to a shared static set once it finishes, and WaitForServerToBeScannedAsync polls that set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.ClusterManagement;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Extensibility.Agents.PowerShell;
using Privobex.BuildMaster.Extensibility.Agents.Ssh;
using Privobex.BuildMaster.Extensibility.Agents.Tcp;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Windows.ServiceApplication.Agents;
using Privobex.Diagnostics;
using Privobex.Docker;
using Privobex.Extensibility.Agents;
using Privobex.Extensibility.VariableFunctions;
using Privobex.IO;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Windows.ServiceApplication;

[DisplayName("Server Checker")]
[Description("Scans servers to verify agent connectivity and automatically pushes agent updates as needed.")]
internal sealed class ServerCheckerRunner : TaskRunnerWithSubtasks<int>
{
    /// <summary>
    /// Shared by every runner instance and locked on itself: MarkServerAsScanned adds ids, RunAsync
    /// removes ids of servers that no longer exist, and WaitForServerToBeScannedAsync reads it.
    /// </summary>
    private static readonly SortedSet<int> scannedServers = [];
    // limits how many servers can receive agent updates at a time
    private static readonly SemaphoreSlim maxUpdateConcurrency = new(5);

    /// <summary>
    /// No startup delay, so the first scan begins as soon as the task runner starts it.
    /// </summary>
    public override TimeSpan StartupDelay => TimeSpan.Zero;
    public override TimeSpan TimedInterval => TimeSpan.FromHours(1);

    /// <summary>
    /// Runs on every node, not just the primary. In high availability mode,
    /// ScanServersWithClustering decides which servers each node scans first.
    /// </summary>
    public override bool ExecuteOnlyWhenPrimary => false;

    /// <summary>
    /// Polls every five seconds until the server id is in the scanned set, so callers can block
    /// until at least one scan of that server has finished, whatever its outcome. An id that is
    /// never scanned keeps the loop running until the token is cancelled.
    /// </summary>
    public static async Task WaitForServerToBeScannedAsync(int serverId, CancellationToken cancellationToken)
    {
        while (true)
        {
            lock (scannedServers)
            {
                if (scannedServers.Contains(serverId))
                    break;
            }

            // Cancellation surfaces as an OperationCanceledException, either from this check or
            // from the delay below.
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(5000, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Prepares the runner once before any scan runs: it clears stale connection records and, when
    /// configured, starts the listener that pull agents connect to.
    /// </summary>
    protected override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // Returning here skips base.InitializeAsync too, so in shutdown preparation mode the
        // runner's own initialization is not done.
        if (BuildMasterConfig.Service.ShutdownPreparationEnabled)
        {
            this.LogInformation("Skipping task because Shutdown Preparation mode is currently enabled.");
            return;
        }

        // Marks every stored agent connection inactive before the listener starts accepting new
        // ones.
        await DB.AgentConnections_DeactivateAllAsync();

        if (BuildMasterConfig.Agents.ListenerEnabled)
        {
            // The listener needs a certificate thumbprint. Without one it is not started, and an
            // error is logged instead.
            if (!string.IsNullOrWhiteSpace(BuildMasterConfig.Agents.ListenerCertificateThumbprint))
            {
                try
                {
                    this.LogDebug("Starting the Privobex Agent listener...");
                    PrivobexAgentListener.Instance.Start();
                }
                catch (Exception ex)
                {
                    // A listener failure is only logged, so initialization continues and the other
                    // agent types can still be scanned.
                    this.LogError("Unable to start Privobex Agent listener: " + ex.Message, ex);
                }
            }
            else
            {
                this.LogError("Agent listener is enabled but there is no certificate thumbprint assigned.");
            }
        }

        await base.InitializeAsync(cancellationToken);
    }

    /// <summary>
    /// Each run reloads the servers from the database, so newly added servers are picked up within
    /// one interval.
    /// </summary>
    protected override async Task RunAsync(object? args, CancellationToken cancellationToken)
    {
        var servers = await DB.Servers_GetServersAsync();

        this.LogDebug("Checking servers...");

        // if HA mode, scan servers using HA clustering logic
        if (BuildMasterConfig.Service.HighAvailabilityMode)
        {
            // In high availability mode the servers are split round-robin across live service
            // nodes, and each node scans its own share first.
            this.ScanServersWithClustering(servers);
        }
        else
        {
            // Each server gets its own independent check through CheckAgentAsync.
            foreach (var server in servers)
                this.CheckAgentAsync(server);
        }

        var serverIds = servers.Select(s => s.Server_Id).ToList();

        // remove servers that no longer exist from the list of scanned servers
        lock (scannedServers)
        {
            // Drops ids that are no longer in the current server list. For example, a set of {1,
            // 2, 5} with servers 1 and 5 left becomes {1, 5}.
            scannedServers.RemoveWhere(i => !serverIds.Contains(i));
        }
    }

    /// <summary>
    /// Deserializes the server's stored agent configuration and runs the check that fits its type.
    /// Privobex, SSH and PowerShell checks run as subtasks keyed by server id, each with a
    /// ServerContext for logging. Any other agent type is handled inline.
    /// </summary>
    private async Task CheckAgentAsync(Privobex.BuildMaster.Data.Tables.Servers server)
    {
        var agent = Persistence.DeserializeFromPersistedObjectXml<BuildMasterAgent>(server.Agent_Configuration);

        if (agent is PrivobexAgentBase privobexAgent)
        {
            // Set inside the subtask's lambda and read after RunSubtaskAsync has awaited it. It is
            // true only when an update package was sent.
            var updated = false;
            await this.RunSubtaskAsync(
                server.Server_Id,
                async c => updated = await CheckPrivobexAgentAsync(c, server, privobexAgent),
                "Scanning " + server.Server_Name + "...",
                new ServerContext(server.Server_Id)
            );

            // The agent's temp directory is cleaned only after an update has been pushed to it.
            if (updated)
                await this.CleanAgentTempDirectoryAsync(server);
        }
        else if (agent is SshAgent ssh)
        {
            await this.RunSubtaskAsync(
                server.Server_Id,
                c => CheckSshAgentAsync(c, server, ssh),
                "Scanning " + server.Server_Name + "...",
                new ServerContext(server.Server_Id)
            );
        }
        else if (agent is PowerShellAgent powerShell)
        {
            await this.RunSubtaskAsync(
                server.Server_Id,
                c => CheckPowerShellAgentAsync(c, server, powerShell),
                "Scanning " + server.Server_Name + "...",
                new ServerContext(server.Server_Id)
            );
        }
        else
        {
            // Only a local agent that is not in demo mode reports environment information.
            // Otherwise info is null, so UpdateServerStatusAsync stores no server information for
            // this server.
            var info = agent is LocalAgent local && !local.DemoMode
                ? await AgentEnvironmentInfo.GetCurrentAsync(BuildMasterConfig.System.ServiceTempPath)
                : null;

            string? dockerVersion;
            string? wslDockerVersion;
            // Checks for Docker by host operating system: on Windows it checks both native and WSL
            // Docker, elsewhere only the Linux client.
            if (OperatingSystem.IsWindows())
            {
                dockerVersion = await DockerClient.CheckForDockerAsync(agent.GetService<IRemoteProcessExecuter>(), DockerClientType.Windows);
                wslDockerVersion = await DockerClient.CheckForDockerAsync(agent.GetService<IRemoteProcessExecuter>(), DockerClientType.Wsl);
            }
            else
            {
                dockerVersion = await DockerClient.CheckForDockerAsync(agent.GetService<IRemoteProcessExecuter>(), DockerClientType.Linux);
                wslDockerVersion = null;
            }

            await UpdateServerStatusAsync(server.Server_Id, "READY", info, dockerVersion: dockerVersion, wslDockerVersion: wslDockerVersion);
            // These agent types are marked as scanned directly, because they do not go through a
            // subtask with a finally block.
            MarkServerAsScanned(server.Server_Id);
        }
    }

    /// <summary>
    /// Runs as its own subtask. It deserializes a fresh agent from the stored configuration, gets a
    /// job executer from it, and asks that executer to clean its temp directory, passing 30 along
    /// with the subtask's context and cancellation token.
    /// </summary>
    private async Task CleanAgentTempDirectoryAsync(Privobex.BuildMaster.Data.Tables.Servers server)
    {
        await this.RunSubtaskAsync(
            server.Server_Id,
            async context =>
            {
                var agent = Persistence.DeserializeFromPersistedObjectXml<Agent>(server.Agent_Configuration);
                try
                {
                    var jobExecuter = await agent.GetServiceAsync<IRemoteJobExecuter>();
                    await jobExecuter.CleanTempDirectoryAsync(context, 30, context.CancellationToken);
                }
                finally
                {
                    // The null-conditional call keeps the finally block from throwing if
                    // deserialization produced no agent.
                    agent?.Dispose();
                }
            },
            "Cleaning temp directory on " + server.Server_Name + "...",
            new ServerContext(server.Server_Id)
        );
    }
    /// <summary>
    /// Connects over SSH, makes sure the hosted agent is in place, checks for Linux Docker, and
    /// then records READY. Any failure records ERROR. The agent is disposed by the using block, and
    /// the server is marked as scanned whatever happens.
    /// </summary>
    private static async Task CheckSshAgentAsync(TaskRunnerWithSubtasks<int>.SubtaskContext context, Privobex.BuildMaster.Data.Tables.Servers server, SshAgent agent)
    {
        using (agent)
        {
            var hostAndPort = agent.AgentHostName + ":" + agent.Port.ToString();

            AgentEnvironmentInfo? environmentInfo = null;

            context.LogDebug("Beginning status check for SSH server on " + server.Server_Name + "...");
            try
            {
                context.LogDebug("Attempting to connect to SSH server at " + hostAndPort + "...");
                // The SSH agent is cast to ConnectingAgent to get its connection, and the result
                // is cast to SshAgentConnection.
                var conn = (SshAgentConnection)await ((ConnectingAgent)agent).GetConnectionAsync();

                // Captured before the hosted-agent check, so both the UPDAT status and a later
                // ERROR status can include the operating system.
                environmentInfo = await conn.GetEnvironmentInfoAsync();
                // Whenever EnsureHostedAgentAsync invokes this callback, the subtask description
                // changes and the server's status is set to UPDAT.
                await conn.EnsureHostedAgentAsync(() =>
                {
                    context.Description = "Updating " + server.Server_Name + "...";
                    return UpdateServerStatusAsync(server.Server_Id, "UPDAT", environmentInfo);
                });

                // Only the Linux Docker client is checked for SSH servers, using the process
                // executer that the connection offers.
                var dockerVersion = await DockerClient.CheckForDockerAsync(await conn.TryGetServiceAsync(typeof(IRemoteProcessExecuter)), DockerClientType.Linux, context.CancellationToken);

                await UpdateServerStatusAsync(server.Server_Id, "READY", environmentInfo, dockerVersion: dockerVersion);
            }
            catch (Exception ex)
            {
                context.LogError("Unhandled exception trying to connect to SSH server.", ex);
                // If the connection failed before environment information arrived, environmentInfo
                // is still null, so the ERROR status is stored without server information.
                await UpdateServerStatusAsync(server.Server_Id, "ERROR", environmentInfo);
            }
            finally
            {
                // Callers waiting in WaitForServerToBeScannedAsync are released whether the scan
                // succeeded or failed.
                MarkServerAsScanned(server.Server_Id);
            }
        }
    }

    /// <summary>
    /// Chooses how clients are created for the Privobex agent type and delegates the check and
    /// update to the overload below. TCP agents connect directly to their endpoint. Pull agents are
    /// reached through the listener by host id. Any other subtype throws ArgumentException.
    /// </summary>
    private static async Task<bool> CheckPrivobexAgentAsync(TaskRunnerWithSubtasks<int>.SubtaskContext context, Privobex.BuildMaster.Data.Tables.Servers server, PrivobexAgentBase agent)
    {
        if (agent is TcpAgent tcp)
        {
            var endpoint = tcp.GetEndpoint();
            // The agent's own instance id takes precedence. If it is null, the configured instance
            // id is used instead.
            var instanceId = tcp.InstanceId ?? BuildMasterConfig.Agents.InstanceId;
            var (updated, privobexAgentVersion) = await CheckPrivobexAgentAsync(
                context,
                server,
                () => new PrivobexAgentClient(AgentType.Either, endpoint, instanceId),
                () => new MetaAgentClient(endpoint),
                instanceId
            );

            // The version is null when no connection was made, and then no repair is attempted.
            if (privobexAgentVersion is not null)
            {
                switch (privobexAgentVersion.Major)
                {
                    // Agents whose meta server reports major version 49 or 50 and whose endpoint
                    // has an encryption key go through a configuration check and repair.
                    case 49:
                    case 50:
                        if (endpoint.EncryptionKey != null)
                        {
                            try
                            {
                                await AgentFixerUpper.CheckAndRepairAgentConfigAsync(server, context);
                            }
                            catch
                            {
                                // Any failure of the repair is swallowed and recorded as an
                                // upgrade advisory for this server's name.
                                BuildMasterConfig.Agents.AddServerUpgradeAdvisory(server.Server_Name);
                            }
                        }

                        break;
                }
            }

            return updated;
        }
        else if (agent is PullTcpAgent pull)
        {
            // Pull agents connect to this service themselves, so their clients are looked up by
            // the agent's unique id instead of being dialed.
            var hostId = new PullAgentHostIdentifier(pull.UniqueId);
            var (updated, _) = await CheckPrivobexAgentAsync(
                context,
                server,
                () => PrivobexAgentListener.Instance.GetAgent(AgentType.Either, hostId),
                () => PrivobexAgentListener.Instance.GetMetaAgent(hostId),
                BuildMasterConfig.Agents.InstanceId
            );

            return updated;
        }
        else
        {
            throw new ArgumentException("Invalid agent type.");
        }
    }
    /// <summary>
    /// Connects to the agent, reads its status and decides whether the agent or its extensions need
    /// updating. If so, it sends an update through the meta agent and scans again. It returns
    /// whether an update was sent, along with the meta server version. The status ends as READY on
    /// success or ERROR after any exception, and the server is always marked as scanned.
    /// </summary>
    private static async Task<(bool Updated, Version? PrivobexAgentVersion)> CheckPrivobexAgentAsync(TaskRunnerWithSubtasks<int>.SubtaskContext context, Privobex.BuildMaster.Data.Tables.Servers server, Func<PrivobexAgentClient> getClient, Func<MetaAgentClient> getMetaClient, string instanceId)
    {
        bool updated = false;
        Version? privobexAgentVersion = null;
        AgentEnvironmentInfo? environmentInfo = null;

        context.LogDebug("Beginning status check for agent on " + server.Server_Name + "...");
        try
        {
            // Allows one rescan after an update. If the rescan still needs an update, a second
            // package is sent, and then the loop ends. So each check sends at most two update
            // packages.
            var retried = false;
            string? dockerVersion;
            string? wslDockerVersion;
            while (true)
            {
                // Reset on each pass, so the final READY status only carries Docker versions read
                // on the last successful status check.
                dockerVersion = null;
                wslDockerVersion = null;

                bool updateNeeded;
                ExtensionUpdateInfo extensionInfo;
                try
                {
                    // Each pass gets a new client from the factory, and the using block disposes
                    // it before any update through the meta agent begins.
                    using (var agent = getClient())
                    {
                        context.LogDebug("Attempting to connect to " + server.Server_Name + "...");
                        await agent.ConnectAsync();
                        environmentInfo = agent.EnvironmentInfo;
                        privobexAgentVersion = agent.MetaServerVersion;

                        context.LogDebug($"Connected to {server.Server_Name} (v{privobexAgentVersion}); checking status...");

                        try
                        {
                            var status = await agent.GetAgentStatusAsync();
                            context.LogDebug("Status received.", string.Join(Environment.NewLine, status.Assemblies));

                            // These are computed from the status before the Docker probes, so a
                            // Docker failure still leaves both values set if it is caught below.
                            updateNeeded = IsUpdateNeeded(status);
                            extensionInfo = GetExtensionsToUpdate(status);

                            // Windows agents are checked for both native and WSL Docker, and other
                            // platforms only for Linux Docker. Each probe runs processes on the
                            // agent through PrivobexAgentProcessExecuter.
                            if (environmentInfo.Platform == PrivobexAgentPlatform.Windows)
                            {
                                dockerVersion = await DockerClient.CheckForDockerAsync(new PrivobexAgentProcessExecuter(agent), DockerClientType.Windows, context.CancellationToken);
                                wslDockerVersion = await DockerClient.CheckForDockerAsync(new PrivobexAgentProcessExecuter(agent), DockerClientType.Wsl, context.CancellationToken);
                            }
                            else
                            {
                                dockerVersion = await DockerClient.CheckForDockerAsync(new PrivobexAgentProcessExecuter(agent), DockerClientType.Linux, context.CancellationToken);
                            }
                        }
                        catch (AgentConnectionException aex) when (aex.Reason == AgentConnectionError.FeatureDisabled)
                        {
                            // A disabled feature is treated the same as an unreachable agent, so
                            // the outer catch marks an update as needed.
                            throw new AgentUnavailableException(AgentType.Either);
                        }
                        catch (AgentConnectionException aex) when (aex.Reason == AgentConnectionError.AgentUpdateFailed)
                        {
                            // If the agent reports a failed update, a full agent update is forced,
                            // with no extension changes.
                            updateNeeded = true;
                            extensionInfo = new ExtensionUpdateInfo();
                        }
                    }
                }
                catch (AgentUnavailableException)
                {
                    // When the agent cannot be reached, a full update is assumed. With a valid
                    // extensions folder, every loaded extension with a rooted path is sent, and
                    // nothing is deleted.
                    updateNeeded = true;

                    if (!string.IsNullOrWhiteSpace(BuildMasterConfig.Extensions.ExtensionsPath) && Directory.Exists(BuildMasterConfig.Extensions.ExtensionsPath))
                    {
                        extensionInfo = new ExtensionUpdateInfo(
                            ExtensionsManager.GetExtensions().Where(f => f.LoadResult.Loaded && PathEx.IsPathRooted(f.Path)).Select(f => f.Path),
                            []
                        );
                    }
                    else
                    {
                        extensionInfo = new ExtensionUpdateInfo();
                    }
                }

                // The meta agent is used only when the agent binaries are stale or at least one
                // extension file needs to be added or removed.
                if (updateNeeded || extensionInfo.Any)
                {
                    // Sets the status to UPDAT before connecting, so the server shows as updating
                    // while the package is sent.
                    await UpdateServerStatusAsync(server.Server_Id, "UPDAT", environmentInfo);
                    context.Description = "Updating " + server.Server_Name + "...";
                    context.LogDebug("Update needed; connecting to meta agent...");

                    using (var agent = getMetaClient())
                    {
                        await agent.ConnectAsync();
                        context.LogDebug($"Connected to meta agent (v{agent.MetaServerVersion}).");

                        // The update package is chosen from the platform that the meta agent
                        // reports, not from the agent's earlier environment information.
                        var info = await agent.GetEnvironmentInfoAsync(default);
                        context.LogDebug($"Agent platform is {info.Platform}/{info.Framework}; sending update package...");

                        // At most five updates run at once across all runners and servers. The
                        // semaphore is released in finally even if UpdateAgentAsync throws.
                        await maxUpdateConcurrency.WaitAsync();
                        try
                        {
                            await agent.UpdateAgentAsync(
                                AgentType.Either,
                                AgentBinaries.GetAgentUpdatePackage(info.Platform),
                                extensionInfo.Update,
                                extensionInfo.Delete,
                                instanceId
                            );

                            updated = true;
                        }
                        finally
                        {
                            maxUpdateConcurrency.Release();
                        }

                        // For example, on the first pass an update is sent, retried becomes true,
                        // and the loop scans again. If that scan is up to date, the else branch
                        // below breaks. Otherwise a second update is sent and this branch breaks.
                        if (!retried)
                        {
                            context.LogDebug("BuildMaster agent updated; rescanning...");
                            retried = true;
                        }
                        else
                        {
                            context.LogDebug("BuildMaster agent updated.");
                            break;
                        }
                    }
                }
                else
                {
                    context.LogDebug("Agent is up to date.");
                    break;
                }
            }

            // The agent version is stored as text, or as null when no meta server version was
            // read.
            await UpdateServerStatusAsync(server.Server_Id, "READY", environmentInfo, privobexAgentVersion?.ToString(), dockerVersion: dockerVersion, wslDockerVersion: wslDockerVersion);

            return (updated, privobexAgentVersion);
        }
        catch (Exception ex)
        {
            // Catches everything in the check, including failures to reach the meta agent or send
            // the update, and records ERROR with whatever environment information and version were
            // read.
            context.LogError("Unhandled exception while attempting agent update check on " + server.Server_Name + ".", ex);
            await UpdateServerStatusAsync(server.Server_Id, "ERROR", environmentInfo, privobexAgentVersion?.ToString());
            return (false, privobexAgentVersion);
        }
        finally
        {
            MarkServerAsScanned(server.Server_Id);
        }
    }
    /// <summary>
    /// Runs the PowerShell connection, hosted-agent check and Docker probes on a background task,
    /// racing it against a configured timeout in minutes. The background task returns any exception
    /// as part of its result tuple instead of throwing, so the outcome is read from that tuple.
    /// </summary>
    private async Task CheckPowerShellAgentAsync(TaskRunnerWithSubtasks<int>.SubtaskContext context, Privobex.BuildMaster.Data.Tables.Servers server, PowerShellAgent agent)
    {
        using (agent)
        {
            try
            {
                // The returned tuple holds either a null exception and the scan results, or the
                // exception and nulls.
                var task = Task.Run(async () =>
                {
                    try
                    {
                        var conn = (PowerShellAgentConnection)await ((ConnectingAgent)agent).GetConnectionAsync();
                        await conn.EnsureHostedAgentAsync();

                        var info = await conn.GetEnvironmentInfoAsync();
                        string? wslDockerVersion = null;
                        string? dockerVersion;
                        if (info.Platform == PrivobexAgentPlatform.Windows)
                        {
                            dockerVersion = await DockerClient.CheckForDockerAsync(await conn.TryGetServiceAsync(typeof(IRemoteProcessExecuter)), DockerClientType.Windows, context.CancellationToken);
                            wslDockerVersion = await DockerClient.CheckForDockerAsync(await conn.TryGetServiceAsync(typeof(IRemoteProcessExecuter)), DockerClientType.Wsl, context.CancellationToken);
                        }
                        else
                        {
                            dockerVersion = await DockerClient.CheckForDockerAsync(await conn.TryGetServiceAsync(typeof(IRemoteProcessExecuter)), DockerClientType.Linux, context.CancellationToken);
                        }

                        return ((Exception?)null, info, dockerVersion, wslDockerVersion);
                    }
                    catch (Exception ex)
                    {
                        return (ex, (AgentEnvironmentInfo?)null, (string?)null, (string?)null);
                    }
                });
                // For example, a configured value of 5 gives a five-minute limit, and this delay
                // is not tied to the subtask's cancellation token.
                var timeout = Task.Delay(TimeSpan.FromMinutes(BuildMasterConfig.Agents.PowerShellScanTimeout));

                // Task.WhenAny returns whichever task finished first. The timeout is a plain Task,
                // so this type test succeeds only when the scan task won the race.
                if (await Task.WhenAny(task, timeout) is Task<(Exception? connectionException, AgentEnvironmentInfo? info, string? dockerVersion, string? wslDockerVersion)> completed)
                {
                    var (connectionException, info, dockerVersion, wslDockerVersion) = completed.Result;
                    if (connectionException == null)
                    {
                        await UpdateServerStatusAsync(server.Server_Id, "READY", info, dockerVersion: dockerVersion, wslDockerVersion: wslDockerVersion);
                    }
                    else
                    {
                        context.LogError("Error scanning PowerShell agent: " + connectionException.Message, connectionException);
                        // The error path still passes along any information in the tuple, although
                        // the background task's catch block returns nulls for all of it.
                        await UpdateServerStatusAsync(server.Server_Id, "ERROR", info, dockerVersion: dockerVersion, wslDockerVersion: wslDockerVersion);
                    }
                }
                else
                {
                    // On timeout no environment information is available, so only the ERROR status
                    // is stored.
                    context.LogError($"Timeout scanning PowerShell agent after {BuildMasterConfig.Agents.PowerShellScanTimeout} minutes.");
                    await UpdateServerStatusAsync(server.Server_Id, "ERROR");
                }
            }
            finally
            {
                // Marks the server as scanned after success, error or timeout alike.
                MarkServerAsScanned(server.Server_Id);
            }
        }
    }

    /// <summary>
    /// The only place ids are added to the shared set. It takes the same lock as the waiter and the
    /// pruning in RunAsync.
    /// </summary>
    private static void MarkServerAsScanned(int serverId)
    {
        lock (scannedServers)
        {
            scannedServers.Add(serverId);
        }
    }

    /// <summary>
    /// The &amp;&amp; operators bind tighter than ||, so an update is needed when the digest is
    /// empty, or when it matches neither the Win64 nor the Linux64 agent digest. For example, a
    /// digest equal to Linux64Digest needs no update, while an unknown digest does.
    /// </summary>
    private static bool IsUpdateNeeded(HostedAgentStatus agentInfo)
    {
        return string.IsNullOrEmpty(agentInfo.ContentDigest) || agentInfo.ContentDigest != AgentBinaries.Win64Digest && agentInfo.ContentDigest != AgentBinaries.Linux64Digest;
    }
    /// <summary>
    /// Compares local extension files with those the agent reports, matching them by file name
    /// without regard to case. With no valid extensions folder, nothing is updated or deleted.
    /// </summary>
    private static ExtensionUpdateInfo GetExtensionsToUpdate(HostedAgentStatus agentInfo)
    {
        var extensionsFolderPath = BuildMasterConfig.Extensions.ExtensionsPath;
        if (string.IsNullOrWhiteSpace(extensionsFolderPath) || !Directory.Exists(extensionsFolderPath))
        {
            return new ExtensionUpdateInfo();
        }

        // Only extensions that loaded and have a rooted path are considered. ToDictionary throws
        // if two of them share a file name, since names are compared without regard to case.
        var localExtensionFiles = ExtensionsManager.GetExtensions()
            .Where(f => f.LoadResult.Loaded && PathEx.IsPathRooted(f.Path))
            .Select(f => f.Path)
            .ToDictionary(PathEx.GetFileName, FileEx.GetInfo, StringComparer.OrdinalIgnoreCase);

        var remoteExtensionFiles = agentInfo.Extensions.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);

        // For example, if local a.dll matches the remote size but not its time, it is sent. If a
        // remote b.dll has no local match, it is deleted. Local files are sent by their full path,
        // and remote deletions are listed by name.
        return new ExtensionUpdateInfo(
            // update any files missing or with different dates/sizes
            update: from l in (from l in localExtensionFiles
                               select new { l, r = remoteExtensionFiles.GetValueOrDefault(l.Key) })
                    where l.r == null || l.l.Value.Size != l.r.Size || l.r.ModifiedTime != l.l.Value.LastWriteTimeUtc
                    select l.l.Value.FullName,
            // delete any remote files that are no longer on the local file system
            delete: from r in remoteExtensionFiles
                    where !localExtensionFiles.ContainsKey(r.Key)
                    select r.Key
        );
    }

    /// <summary>
    /// Writes the status code and agent version for the server. Server information, meaning the OS
    /// and the Docker and WSL Docker versions, is serialized only when a non-blank operating system
    /// is known. Otherwise null is stored, and any Docker versions passed in are dropped.
    /// </summary>
    private static Task UpdateServerStatusAsync(int serverId, string statusCode, AgentEnvironmentInfo? environmentInfo = null, string? agentVersion = null, string? dockerVersion = null, string? wslDockerVersion = null)
    {
        string? serverInfo = null;
        if (!string.IsNullOrWhiteSpace(environmentInfo?.OperatingSystem))
        {
            serverInfo = Persistence.SerializeToPersistedObjectXml(
                new ServerInformation
                {
                    OperatingSystem = environmentInfo.OperatingSystem,
                    DockerVersion = dockerVersion,
                    WslDockerVersion = wslDockerVersion
                }
            );
        }

        return DB.Servers_UpdateServerStatusAsync(serverId, statusCode, agentVersion, serverInfo);
    }

    /// <summary>
    /// Splits the servers across the live service nodes, ordered by node id. This node first scans
    /// the servers whose list index modulo the node count equals its own position, then scans all
    /// the rest. If this node has no service id or is not among the live nodes, it scans nothing.
    /// </summary>
    private async Task ScanServersWithClustering(IList<Privobex.BuildMaster.Data.Tables.Servers> servers)
    {
        // The false argument is passed through to GetOrUpdateServiceId. A missing id ends the scan
        // for this node.
        var serviceId = await ClusterNodeConfiguration.GetOrUpdateServiceId(false);
        if (!serviceId.HasValue)
            return;

        // Only live nodes with type code "S" count. Ordering them by id gives each node the same
        // positions, so the shares line up.
        var nodes = await DB.ClusterNodes_GetNodesAsync(null);
        var allNodes = nodes
            .Where(n => n.NodeType_Code == "S" && n.Live_Indicator)
            .OrderBy(n => n.ClusterNode_Id)
            .ToList();

        // For example, with three live nodes and this node at position 1, the servers at indexes
        // 1, 4 and 7 are this node's share.
        int myIndex = allNodes.FindIndex(n => n.ClusterNode_Id == serviceId.Value);
        if (myIndex == -1)
            return;

        // this node scans its share of the servers first, then the rest
        var myServers = servers.Where((s, i) => i % allNodes.Count == myIndex).ToList();
        var otherServers = servers.Except(myServers).ToList();

        // All checks in this node's share start together, and the second group does not begin
        // until every one of them finishes.
        var myTasks = new List<Task>();
        foreach (var server in myServers)
            myTasks.Add(this.CheckAgentAsync(server));

        await Task.WhenAll(myTasks);

        var otherTasks = new List<Task>();
        foreach (var server in otherServers)
            otherTasks.Add(this.CheckAgentAsync(server));

        await Task.WhenAll(otherTasks);
    }

    /// <summary>
    /// Lists the extension files to send to an agent and the file names to remove from it. The
    /// parameterless form means nothing changes.
    /// </summary>
    private sealed class ExtensionUpdateInfo
    {
        public ExtensionUpdateInfo()
        {
            this.Delete = this.Update = [];
        }

        public ExtensionUpdateInfo(IEnumerable<string> update, IEnumerable<string> delete)
        {
            this.Update = [.. update];
            this.Delete = [.. delete];
        }

        public IReadOnlyList<string> Update { get; }
        public IReadOnlyList<string> Delete { get; }
        /// <summary>
        /// Counts are never negative, so the bitwise OR is nonzero exactly when either list has
        /// entries. For example, 0 | 3 gives 3.
        /// </summary>
        public bool Any => (this.Update.Count | this.Delete.Count) != 0;
    }

    /// <summary>
    /// The logging and variable-function context for server subtasks. It carries only the server
    /// id. Every other id is null, header notifications are off, and its cancellation token is the
    /// default one.
    /// </summary>
    private sealed class ServerContext(int serverId) : IBuildMasterLogContext, IBuildMasterContext, IVariableFunctionContext
    {
        public int? ServerId { get; } = serverId;

        int? IBuildMasterLogContext.ScheduleId => null;
        int? IBuildMasterLogContext.RequirementId => null;
        int? IBuildMasterLogContext.ProviderId => null;
        int? IBuildMasterLogContext.EventListenerId => null;
        bool IBuildMasterLogContext.DisplayHeaderNotification => false;

        int? IBuildMasterContext.ApplicationGroupId => null;
        int? IBuildMasterContext.ApplicationId => null;
        int? IBuildMasterContext.PromotionId => null;
        int? IBuildMasterContext.BuildId => null;
        int? IBuildMasterContext.ReleaseId => null;
        RaftItemId? IBuildMasterContext.PipelineId => null;
        string? IBuildMasterContext.PipelineStageName => null;

        CancellationToken IVariableFunctionContext.CancellationToken => default;
        int? IVariableFunctionContext.ProjectId => null;
        int? IVariableFunctionContext.EnvironmentId => null;
        int? IVariableFunctionContext.ExecutionId => null;
        int? IVariableFunctionContext.ServerRoleId => null;
    }

    private sealed class AgentAssemblyInfo(FileInfo fileInfo)
    {
        public string Name { get; } = fileInfo.Name;
        public DateTime LastWriteTimeUtc { get; } = fileInfo.LastWriteTimeUtc;
        public long Length { get; } = fileInfo.Length;
    }

    /// <summary>
    /// Adapts a connected agent client so the Docker probes can start processes on the remote host.
    /// </summary>
    private sealed class PrivobexAgentProcessExecuter(PrivobexAgentClient client) : IRemoteProcessExecuter
    {
        public IRemoteProcess CreateProcess(RemoteProcessStartInfo startInfo) => client.CreateProcess(startInfo);
        /// <summary>
        /// Only process creation is forwarded to the client. Asking this adapter for an environment
        /// variable throws NotSupportedException.
        /// </summary>
        public Task<string?> GetEnvironmentVariableValueAsync(string name) => throw new NotSupportedException();
    }
}
