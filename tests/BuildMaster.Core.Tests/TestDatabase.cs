using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Npgsql;
using Privobex.BuildMaster;
using Xunit;

namespace BuildMaster.Core.Tests;

/// <summary>
/// A throwaway database on the cluster that BUILDMASTER_TEST_POSTGRES names, with its own data
/// folder for SharedConfig; both are removed afterwards.
/// </summary>
public sealed class TestDatabase : IAsyncLifetime
{
    private static readonly string serverConnectionString = Environment.GetEnvironmentVariable("BUILDMASTER_TEST_POSTGRES")
        ?? throw new InvalidOperationException("BUILDMASTER_TEST_POSTGRES is not set; start a cluster with /work/notes/pg-start.sh or .ci/run.");

    public string Name { get; } = "bmtest_" + Guid.NewGuid().ToString("N");
    public string ConnectionString => new NpgsqlConnectionStringBuilder(serverConnectionString) { Database = this.Name, Pooling = false }.ToString();
    public string DataDirectory { get; } = Path.Combine(Path.GetTempPath(), "bmtest-" + Guid.NewGuid().ToString("N"));

    public async Task InitializeAsync()
    {
        await ExecuteAsync(serverConnectionString, $"CREATE DATABASE \"{this.Name}\"");
        Directory.CreateDirectory(this.DataDirectory);
        Environment.SetEnvironmentVariable("BUILDMASTER_DATA_DIR", this.DataDirectory);
        SharedConfig.AddPostgreSqlConnection(this.ConnectionString, false);
        BuildMasterConfig.InvalidateCache();
    }

    public async Task DisposeAsync()
    {
        NpgsqlConnection.ClearAllPools();
        await ExecuteAsync(serverConnectionString, $"DROP DATABASE IF EXISTS \"{this.Name}\" WITH (FORCE)");
        Directory.Delete(this.DataDirectory, true);
    }

    /// <summary>Applies every script of the shipped SqlScriptsPostgres.zip.</summary>
    public async Task ApplyAllScriptsAsync()
    {
        var zip = Path.Combine(AppContext.BaseDirectory, "SqlScriptsPostgres.zip");
        Assert.Equal(0, await Privobex.DbUpdater.ConsoleHost.RunAsync(["update", zip, "--platform=pgsql", "--connection-string=" + this.ConnectionString], TextWriter.Null, TextWriter.Null));
    }

    /// <summary>Applies the scripts of this issue (0001–0099) from the shipped SqlScriptsPostgres.zip.</summary>
    public async Task ApplyCoreScriptsAsync()
    {
        var zipPath = Path.Combine(this.DataDirectory, "core.zip");
        using (var shipped = ZipFile.OpenRead(Path.Combine(AppContext.BaseDirectory, "SqlScriptsPostgres.zip")))
        using (var core = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            foreach (var entry in shipped.Entries)
            {
                if (string.CompareOrdinal(entry.FullName, "0100") >= 0)
                    continue;
                using var from = entry.Open();
                using var to = core.CreateEntry(entry.FullName).Open();
                from.CopyTo(to);
            }
        }

        Assert.Equal(0, await Privobex.DbUpdater.ConsoleHost.RunAsync(["update", zipPath, "--platform=pgsql", "--connection-string=" + this.ConnectionString], TextWriter.Null, TextWriter.Null));
    }

    public async Task<object> ScalarAsync(string sql)
    {
        await using var conn = new NpgsqlConnection(this.ConnectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        return await cmd.ExecuteScalarAsync();
    }

    public Task ExecuteAsync(string sql) => ExecuteAsync(this.ConnectionString, sql);

    private static async Task ExecuteAsync(string connectionString, string sql)
    {
        await using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        await cmd.ExecuteNonQueryAsync();
    }
}

[CollectionDefinition("Database", DisableParallelization = true)]
public sealed class DatabaseCollection
{
}
