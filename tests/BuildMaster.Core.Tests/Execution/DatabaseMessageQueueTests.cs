/*
 * Tests that DatabaseMessageQueue hands over only the messages addressed to its own node, in the
 * order they were inserted, and removes them. The test creates two "S" nodes, inserts three
 * "NodeMessages" rows directly with SlimBinaryFormatter bytes, and starts a queue for one node.
 * The queue's handler pushes each message name into a BlockingCollection, which the test drains
 * with timeouts.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Npgsql;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Messaging;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.Core.Tests.Execution;

[Collection("Database")]
public sealed class DatabaseMessageQueueTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public async Task TakesOnlyThisNodesMessagesInOrderAndDeletesThem()
    {
        DB.ClusterNodes_CreateOrUpdate("one", "S", null);
        DB.ClusterNodes_CreateOrUpdate("two", "S", null);
        var nodes = DB.ClusterNodes_GetNodes("S");
        int mine = nodes[0].ClusterNode_Id, other = nodes[1].ClusterNode_Id;

        await using (var conn = new NpgsqlConnection(this.db.ConnectionString))
        {
            await conn.OpenAsync();
            foreach (var (node, name) in new[] { (mine, "first"), (other, "elsewhere"), (mine, "second") })
            {
                // $1 and $2 are positional placeholders, filled in order by the two unnamed
                // parameters added below.
                await using var cmd = new NpgsqlCommand("INSERT INTO \"NodeMessages\" (\"ClusterNode_Id\", \"Message_Bytes\", \"Received_Date\") VALUES ($1, $2, now())", conn);
                cmd.Parameters.Add(new() { Value = node });
                cmd.Parameters.Add(new() { Value = SlimBinaryFormatter.SerializeToByteArray(new RunExecuterMessage { Name = name }) });
                await cmd.ExecuteNonQueryAsync();
            }
        }

        var received = new BlockingCollection<string>();
        // The handler casts every message to RunExecuterMessage and returns a null result.
        using var queue = new DatabaseMessageQueue(mine, m => { received.Add(((RunExecuterMessage)m).Name); return Task.FromResult<object>(null); });
        queue.StartListening();

        // The 10-second timeouts make the test fail instead of hang if the listener never
        // delivers.
        Assert.True(received.TryTake(out var a, TimeSpan.FromSeconds(10)));
        Assert.True(received.TryTake(out var b, TimeSpan.FromSeconds(10)));
        Assert.Equal(("first", "second"), (a, b));
        // This node's messages are gone after delivery, while the other node's single row is still
        // there.
        Assert.Empty(await DB.NodeMessages_TakeMessagesAsync(mine));
        Assert.Single(await DB.NodeMessages_TakeMessagesAsync(other));
    }
}
