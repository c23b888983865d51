/*
 * Checks that GetOrUpdateServiceId registers this machine once as an "S" node. A second call,
 * which also updates the heartbeat, returns the same id. Exactly one "S" node holds the machine
 * name and the persisted current configuration, and no "W" node is created.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.ClusterManagement;
using Privobex.BuildMaster.Data;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.Core.Tests.Execution;

[Collection("Database")]
public sealed class ClusterNodeConfigurationTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public async Task TheServiceRegistersItsNodeOnceWithItsConfiguration()
    {
        int? id = await ClusterNodeConfiguration.GetOrUpdateServiceId(updateHeartbeat: false);
        Assert.Equal(id, await ClusterNodeConfiguration.GetOrUpdateServiceId(updateHeartbeat: true));

        var node = DB.ClusterNodes_GetNodes("S").Single();
        Assert.Equal((id, Environment.MachineName), (node.ClusterNode_Id, node.Node_Name));
        // Node_Configuration holds the persisted XML, so reading it back and comparing
        // AesEncryptedValue and Platform shows the current configuration was stored.
        var stored = Persistence.DeserializeFromPersistedObjectXml<ClusterNodeConfiguration>(node.Node_Configuration);
        Assert.Equal(ClusterNodeConfiguration.Current.AesEncryptedValue, stored.AesEncryptedValue);
        Assert.Equal(ClusterNodeConfiguration.Current.Platform, stored.Platform);
        Assert.Empty(DB.ClusterNodes_GetNodes("W"));
    }
}
