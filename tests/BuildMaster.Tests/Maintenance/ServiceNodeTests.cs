using System;
using System.Linq;
using System.Threading.Tasks;
using BuildMaster.Core.Tests;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Windows.ServiceApplication;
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
        await this.db.ExecuteAsync($"INSERT INTO \"ClusterNodes\" (\"Node_Name\", \"NodeType_Code\", \"LastUpdated_Date\") VALUES ('{Environment.MachineName}', 'S', '2000-01-01')");

        await new ServiceHeartbeatRunner().RunOnceAsync();

        var node = Assert.Single(await DB.ClusterNodes_GetNodesAsync("S"));
        Assert.Equal((Environment.MachineName, "Y"), (node.Node_Name, (string)await this.db.ScalarAsync("SELECT \"Live_Indicator\"::text FROM \"ClusterNodes_Extended\"")));
    }

    [Fact]
    public async Task FailoverTakesThePrimaryRoleOnceTheOtherPrimaryGoesStale()
    {
        BuildMasterConfig.Service.HighAvailabilityMode = true;
        await this.db.ExecuteAsync("INSERT INTO \"ClusterNodes\" (\"Node_Name\", \"NodeType_Code\", \"LastUpdated_Date\", \"Primary_Indicator\") VALUES ('other', 'S', now() AT TIME ZONE 'UTC', 'Y')");
        using var manager = BuildMasterTaskRunnerManager.Create();
        var failover = manager["Failover Detection"];

        await failover.RunOnceAsync();
        Assert.False(manager.IsPrimary);

        await this.db.ExecuteAsync("UPDATE \"ClusterNodes\" SET \"LastUpdated_Date\" = '2000-01-01' WHERE \"Node_Name\" = 'other'");
        await failover.RunOnceAsync();
        Assert.True(manager.IsPrimary);
        Assert.Equal([Environment.MachineName], (await DB.ClusterNodes_GetNodesAsync("S")).Where(n => n.Primary_Indicator).Select(n => n.Node_Name));
    }
}
