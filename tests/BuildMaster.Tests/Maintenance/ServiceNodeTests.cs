/*
 * Tests how a service node behaves in a cluster: recording its heartbeat, taking the primary role
 * on failover, and running a build after a restart. Rows inserted into ClusterNodes set each
 * node's last update to either a stale 2000-01-01 or the current UTC time, which decides whether
 * that node counts as live. The failover test builds the real runner manager and runs its
 * "Failover Detection" runner twice, before and after ageing the other primary. The restart test
 * clears a static field by reflection, starts a Service, and dispatches a build execution to a
 * local server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BuildMaster.Core.Tests;
using Privobex.BuildMaster;
using Privobex.BuildMaster.ClusterManagement;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.Tests.Maintenance;

/// <summary>The heartbeat keeps this service's node live; failover detection makes it primary when no other live node is.</summary>
[Collection("Database")]
public sealed class ServiceNodeTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public async Task HeartbeatRecordsThisNodeAsLive()
    {
        // A stale row for this machine: the heartbeat should refresh it rather than add a second
        // one.
        await this.db.ExecuteAsync($"INSERT INTO \"ClusterNodes\" (\"Node_Name\", \"NodeType_Code\", \"LastUpdated_Date\") VALUES ('{Environment.MachineName}', 'S', '2000-01-01')");

        await new ServiceHeartbeatRunner().RunOnceAsync();

        // Single also proves that no duplicate row was added.
        var node = Assert.Single(await DB.ClusterNodes_GetNodesAsync("S"));
        // Reading the indicator cast to text gives the "Y" compared here.
        Assert.Equal((Environment.MachineName, "Y"), (node.Node_Name, (string)await this.db.ScalarAsync("SELECT \"Live_Indicator\"::text FROM \"ClusterNodes_Extended\"")));
    }

    [Fact]
    public async Task FailoverTakesThePrimaryRoleOnceTheOtherPrimaryGoesStale()
    {
        BuildMasterConfig.Service.HighAvailabilityMode = true;
        // A primary that updated just now, so the first pass must leave this node non-primary.
        await this.db.ExecuteAsync("INSERT INTO \"ClusterNodes\" (\"Node_Name\", \"NodeType_Code\", \"LastUpdated_Date\", \"Primary_Indicator\") VALUES ('other', 'S', now() AT TIME ZONE 'UTC', 'Y')");
        using var manager = BuildMasterTaskRunnerManager.Create();
        // The runner is looked up by name in the manager's indexer.
        var failover = manager["Failover Detection"];

        await failover.RunOnceAsync();
        Assert.False(manager.IsPrimary);

        // Ageing the other node's row makes it stale, so the next pass should hand the primary
        // role to this node.
        await this.db.ExecuteAsync("UPDATE \"ClusterNodes\" SET \"LastUpdated_Date\" = '2000-01-01' WHERE \"Node_Name\" = 'other'");
        await failover.RunOnceAsync();
        Assert.True(manager.IsPrimary);
        // Exactly one primary remains, and it is this machine.
        Assert.Equal([Environment.MachineName], (await DB.ClusterNodes_GetNodesAsync("S")).Where(n => n.Primary_Indicator).Select(n => n.Node_Name));
    }

    [Fact]
    public async Task ANodeStartedAgainInAClusterRunsABuildOnItsServer()
    {
        // this node ran before and was stopped a while (its row stale) beside a live primary; it starts as a new process does
        typeof(ClusterNodeConfiguration).GetField("serviceId", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        BuildMasterConfig.Service.HighAvailabilityMode = true;
        BuildMasterConfig.System.ServiceTempPath = Path.Combine(this.db.DataDirectory, "Temp");
        // This node's row is stale, non-primary, and has a new random pipe address. "other" is a
        // live primary with no messenger address.
        await this.db.ExecuteAsync($"INSERT INTO \"ClusterNodes\" (\"Node_Name\", \"NodeType_Code\", \"LastUpdated_Date\", \"MessengerEndpointAddress_Text\", \"Primary_Indicator\") VALUES ('{Environment.MachineName}', 'S', '2000-01-01', 'pipe://{Guid.NewGuid():N}', 'N'), ('other', 'S', now() AT TIME ZONE 'UTC', NULL, 'Y')");
        await this.db.ExecuteAsync("INSERT INTO \"Applications\" (\"Application_Id\", \"Application_Name\") VALUES (1, 'App');");
        // The pipeline's one stage is named Integration, matching the environment created below.
        RaftItems.WriteItem(RaftItemType.Pipeline, 1, "Main", new Pipeline { Stages = { new PipelineStage { Name = "Integration" } } }.ToJson());
        RaftItems.WriteItem(RaftItemType.OtterScript, 1, "Build", "Log-Information \"built on the node\";");
        int environmentId = DB.Environments_CreateOrUpdateEnvironment("Integration", null, null, null, null).Value;
        // A localhost server using the local agent, placed in that environment by passing its id
        // as a string.
        int serverId = DB.Servers_CreateOrUpdateServer("localhost", new LocalAgent().SerializeToPersistedObjectXml(), true, false, $"{environmentId}", null, null, null).Value;

        using var service = await Service.StartAsync(this.db.DataDirectory, new ServerCheckerRunner());
        var build = await BuildModel.CreateBuildAsync(1, null, null, "Main", new Dictionary<string, string>(), null);
        // The execution targets that server, so it must run on this node for the wait below to see
        // "S".
        int executionId = await new DB.Context().Builds_CreateBuildExecutionAsync(build.BuildId, "Build", serverId, "alice");
        await service.RunOnceAsync("Execution Dispatcher", null);

        Assert.Equal("S", (await Runner.WaitForExecutionAsync(executionId)).ExecutionStatus_Code);
    }
}
