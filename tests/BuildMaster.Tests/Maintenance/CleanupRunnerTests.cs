/*
 * Exercises three maintenance runners against a test database. Each test seeds rows or raft items,
 * runs one pass of a runner through the RunOnceAsync extension, and reads the outcome back with
 * scalar queries. xUnit builds a new class instance for every test, so each test gets its own
 * database, scripted in InitializeAsync and disposed afterwards. The shared "Database" collection
 * keeps these test classes from running in parallel.
 */
using System.Threading.Tasks;
using BuildMaster.Core.Tests;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.BuildMaster.Windows.ServiceApplication.TaskRunners;
using Privobex.Extensibility.RaftRepositories;
using Xunit;

namespace BuildMaster.Tests.Maintenance;

/// <summary>The service's clean-up runners against a test database.</summary>
[Collection("Database")]
public sealed class CleanupRunnerTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    /// <summary>
    /// PostgreSQL's count(*) returns bigint, hence the cast to long. The table name is quoted
    /// because unquoted mixed-case names would be folded to lower case.
    /// </summary>
    private async Task<long> CountAsync(string table) => (long)await this.db.ScalarAsync($"SELECT count(*) FROM \"{table}\"");

    [Fact]
    public async Task SystemPurgeKeepsTheLastSystemExecutionsAndAThousandLogMessages()
    {
        // With a keep count of 1, two of the three executions created below are expected to be
        // purged.
        BuildMasterConfig.Retention.KeepLastSystemExecutionCount = 1;
        for (int i = 0; i < 3; i++)
            DB.Executions_CompleteExecution(DB.Executions_CreateManualExecution("Import Infrastructure", "<x/>")!.Value, null);
        await this.db.ExecuteAsync(
            """
            INSERT INTO "LogMessages" ("Category_Name", "Message_Level", "Message_Text", "Logged_Date")
            SELECT 'Test', 1, 'message ' || n, now() FROM generate_series(1, 1002) n
            """);

        await new SystemExecutionPurgeRunner().RunOnceAsync();

        Assert.Equal(1, await this.CountAsync("Executions"));
        Assert.Equal(1000, await this.CountAsync("LogMessages"));
        // substr from position 9 drops the eight characters of "message ", leaving the number. A
        // minimum of 3 shows that the two lowest-numbered rows were removed: 1002 − 1000 = 2.
        Assert.Equal(3, await this.db.ScalarAsync("SELECT min(substr(\"Message_Text\", 9)::int) FROM \"LogMessages\""));
    }

    [Fact]
    public async Task NodeMessagesOlderThanFiveMinutesArePurged()
    {
        await this.db.ExecuteAsync(
            """
            INSERT INTO "NodeMessages" ("Message_Bytes", "Received_Date") VALUES
                ('\x01', now() AT TIME ZONE 'UTC' - interval '6 minutes'), ('\x02', now() AT TIME ZONE 'UTC' - interval '1 minute')
            """);

        await new NodeMessageCleanupRunner().RunOnceAsync();

        // Only the one-minute-old row, whose bytes are { 2 }, is expected to survive.
        Assert.Equal(new byte[] { 2 }, await this.db.ScalarAsync("SELECT \"Message_Bytes\" FROM \"NodeMessages\""));
        Assert.Equal(1, await this.CountAsync("NodeMessages"));
    }

    [Fact]
    public async Task RaftAnalysisRecordsModulesWithTheirDescriptionOrError()
    {
        // The header line carries the description, so "Says hello" is what should be recorded for
        // this module.
        RaftItems.WriteItem(RaftItemType.Module, ApplicationId.Global, "Greet", "##AH:Description Says hello\nLog-Information hello;\n");
        // The unclosed brace makes this script fail to parse, so its recorded text is expected to
        // be an error message rather than a description.
        RaftItems.WriteItem(RaftItemType.Module, ApplicationId.Global, "Broken", "Log-Information {\n");

        await new RaftAnalysisRunner().RunOnceAsync();

        Assert.Equal("Says hello", await this.db.ScalarAsync("SELECT \"Description_Text\" FROM \"DiscoveredRaftItems\" WHERE \"RaftItem_Name\" = 'Greet'"));
        Assert.StartsWith("Error: ", (string)await this.db.ScalarAsync("SELECT \"Description_Text\" FROM \"DiscoveredRaftItems\" WHERE \"RaftItem_Name\" = 'Broken'"));
    }
}
