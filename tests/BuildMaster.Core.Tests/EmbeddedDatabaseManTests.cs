/*
 * Runs EmbeddedDatabaseMan through a whole lifecycle on a cluster kept in a fresh temp directory:
 * initialize, start, create the buildmaster database, back up, change data, restore and stop. The
 * constructor points BUILDMASTER_DATA_DIR at that directory before SharedConfig.Initialize, so
 * every later path follows it. Dispose stops the cluster if it is still running and clears
 * Npgsql's pools so that no pooled connection is left open, then deletes the directory.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Npgsql;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data.Embedded;
using Xunit;

namespace BuildMaster.Core.Tests;

[Collection("Database")]
public sealed class EmbeddedDatabaseManTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
    /// directory name.
    /// </summary>
    private readonly string dataDirectory = Path.Combine(Path.GetTempPath(), "bmembedded-" + Guid.NewGuid().ToString("N"));

    public EmbeddedDatabaseManTests()
    {
        Directory.CreateDirectory(this.dataDirectory);
        // Must be set before SharedConfig.Initialize runs on the next line.
        Environment.SetEnvironmentVariable("BUILDMASTER_DATA_DIR", this.dataDirectory);
        SharedConfig.Initialize(false);
    }

    public void Dispose()
    {
        if (EmbeddedDatabaseMan.GetDatabaseStatusAsync().GetAwaiter().GetResult() == EmbeddedDatabaseStatus.Running)
            EmbeddedDatabaseMan.StopDatabaseAsync().GetAwaiter().GetResult();
        // Closes idle pooled connections to the cluster before its files are deleted.
        NpgsqlConnection.ClearAllPools();
        Directory.Delete(this.dataDirectory, true);
    }

    /// <summary>
    /// Connects through SharedConfig.PostgresConnectionString, so it reaches the embedded database
    /// only after that connection is registered by the test.
    /// </summary>
    private static async Task<object> ScalarAsync(string sql)
    {
        await using var conn = new NpgsqlConnection(SharedConfig.PostgresConnectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        return await cmd.ExecuteScalarAsync();
    }

    [Fact]
    public async Task CreatesStartsBacksUpRestoresAndStopsItsOwnCluster()
    {
        // A fresh data directory starts neither configured nor running.
        Assert.False(EmbeddedDatabaseMan.IsConfigured);
        Assert.Equal(EmbeddedDatabaseStatus.Stopped, await EmbeddedDatabaseMan.GetDatabaseStatusAsync());

        var init = await EmbeddedDatabaseMan.InitializeDatabaseAsync();
        Assert.True(init.Succeeded, string.Join("\n", init.ProcessOutput.Lines));
        Assert.True(EmbeddedDatabaseMan.IsConfigured);

        var start = await EmbeddedDatabaseMan.StartDatabaseAsync();
        Assert.True(start.ExitCode == 0, string.Join("\n", start.Lines));
        Assert.Equal(EmbeddedDatabaseStatus.Running, await EmbeddedDatabaseMan.GetDatabaseStatusAsync());

        await EmbeddedDatabaseMan.CreateBuildMasterDatabaseAsync(init.ConnectionString);
        // Registers the init connection string with Database set to "buildmaster"; after this
        // EmbeddedDatabaseEnabled is true and ScalarAsync targets that database.
        SharedConfig.AddPostgreSqlConnection(new NpgsqlConnectionStringBuilder(init.ConnectionString) { Database = "buildmaster" }.ToString(), false);
        Assert.True(SharedConfig.EmbeddedDatabaseEnabled);
        await ScalarAsync("CREATE TABLE t (v TEXT); INSERT INTO t VALUES ('before')");

        var backup = Path.Combine(this.dataDirectory, "backup.dump");
        // The using block closes the backup file before the restore reads it by path.
        using (var stream = File.Create(backup))
            Assert.Equal(0, await EmbeddedDatabaseMan.BackupDatabaseAsync(stream, _ => { }));

        // Both the row update and the new table come after the backup; reading 'before' afterwards
        // shows the restore undid the update.
        await ScalarAsync("UPDATE t SET v = 'after'; CREATE TABLE extra (x INT)");
        Assert.Equal(0, await EmbeddedDatabaseMan.RestoreDatabaseAsync(backup, _ => { }, _ => { }));
        Assert.Equal("before", await ScalarAsync("SELECT v FROM t"));

        var stop = await EmbeddedDatabaseMan.StopDatabaseAsync();
        Assert.Equal(0, stop.ExitCode);
        Assert.Equal(EmbeddedDatabaseStatus.Stopped, await EmbeddedDatabaseMan.GetDatabaseStatusAsync());
    }
}
