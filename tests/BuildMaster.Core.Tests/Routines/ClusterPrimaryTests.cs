/*
 * Checks that at most one live service node holds the primary role at a time. Each test gets its
 * own TestDatabase, which is initialised and has all scripts applied before the test and is
 * disposed after it. The test registers two nodes and has both claim the role. It then pushes one
 * node's last-update time back a day with raw SQL, so that the other node can take the role over.
 */
using System.Linq;
using System.Threading.Tasks;
using Npgsql;
using Privobex.BuildMaster.Data;
using Xunit;

namespace BuildMaster.Core.Tests.Routines;

/// <summary>The claim of the primary role among the service nodes of a High Availability cluster.</summary>
[Collection("Database")]
public sealed class ClusterPrimaryTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public async Task OnlyOneLiveServiceNodeIsPrimaryAndAStaleOneIsReplaced()
    {
        DB.ClusterNodes_CreateOrUpdate("a", "S", null);
        DB.ClusterNodes_CreateOrUpdate("b", "S", null);
        var nodes = DB.ClusterNodes_GetNodes("S");
        int a = nodes.Single(n => n.Node_Name == "a").ClusterNode_Id, b = nodes.Single(n => n.Node_Name == "b").ClusterNode_Id;

        Assert.True(await DB.ClusterNodes_ClaimPrimaryAsync(a));
        Assert.False(await DB.ClusterNodes_ClaimPrimaryAsync(b));
        // A repeat claim by the node that already holds the role succeeds again, so the holder can
        // keep calling it; only a second node is refused.
        Assert.True(await DB.ClusterNodes_ClaimPrimaryAsync(a));

        // a stops updating its row: b takes over, and a, coming back, stays secondary.
        await using (var connection = new NpgsqlConnection(this.db.ConnectionString))
        {
            await connection.OpenAsync();
            // Moves node a's LastUpdated_Date back one day on a separate Npgsql connection,
            // outside DB, so that a looks stale to the next claim. $1 is a positional parameter,
            // filled by the single unnamed parameter that holds a's id.
            await using var command = new NpgsqlCommand("UPDATE \"ClusterNodes\" SET \"LastUpdated_Date\" = \"LastUpdated_Date\" - INTERVAL '1 day' WHERE \"ClusterNode_Id\" = $1", connection) { Parameters = { new() { Value = a } } };
            await command.ExecuteNonQueryAsync();
        }
        Assert.True(await DB.ClusterNodes_ClaimPrimaryAsync(b));
        Assert.False(await DB.ClusterNodes_ClaimPrimaryAsync(a));
        // Only b is flagged primary afterwards, so the takeover also cleared a's Primary_Indicator
        // rather than leaving two flagged rows.
        Assert.Equal(["b"], DB.ClusterNodes_GetNodes("S").Where(n => n.Primary_Indicator).Select(n => n.Node_Name));
    }
}
