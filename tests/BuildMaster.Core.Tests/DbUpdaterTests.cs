/*
 * Tests the DbUpdater "update" command against a per-test PostgreSQL database. Each test writes a
 * zip of SQL scripts into the database's data directory and runs ConsoleHost.RunAsync with the
 * pgsql platform and the test connection string. It then queries the database to see which scripts
 * ran and which were recorded in "__DbUpdater_Scripts". One test shows that scripts run in
 * entry-name order and are skipped on a second run; the other shows that a failing script leaves
 * nothing behind and gives exit code 1.
 */
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Privobex.DbUpdater;
using Xunit;

namespace BuildMaster.Core.Tests;

/// <summary>
/// Shares the "Database" xUnit collection with the other database test classes, so xUnit runs them
/// one after another instead of in parallel.
/// </summary>
[Collection("Database")]
public sealed class DbUpdaterTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public Task InitializeAsync() => this.db.InitializeAsync();
    public Task DisposeAsync() => this.db.DisposeAsync();

    /// <summary>
    /// Writes the entries in the order given, which lets a test store scripts out of name order.
    /// </summary>
    private string Zip(string name, params (string Name, string Sql)[] scripts)
    {
        var path = Path.Combine(this.db.DataDirectory, name);
        // The using declarations close the writer and the archive before the method returns, so
        // the zip is complete when the updater opens it.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entryName, sql) in scripts)
        {
            // Disposing each writer closes its entry before the next CreateEntry, since a
            // Create-mode archive allows only one open entry at a time.
            using var writer = new StreamWriter(zip.CreateEntry(entryName).Open());
            writer.Write(sql);
        }
        return path;
    }

    /// <summary>
    /// Standard error is always discarded; standard output goes to the caller's writer if one is
    /// given. The returned int is the command's exit code.
    /// </summary>
    private Task<int> UpdateAsync(string zip, StringWriter output = null) =>
        ConsoleHost.RunAsync(["update", zip, "--platform=pgsql", "--connection-string=" + this.db.ConnectionString], output ?? new StringWriter(), new StringWriter());

    [Fact]
    public async Task AppliesScriptsInNameOrderOnceAndSkipsThemAfterwards()
    {
        // Stored out of order: 0002 needs the table that 0001 creates.
        var zip = this.Zip("a.zip",
            ("0002_Row.sql", "INSERT INTO \"T\" VALUES (1);"),
            ("0001_Table.sql", "CREATE TABLE \"T\" (\"Id\" INT); CREATE FUNCTION \"F\"() RETURNS INT LANGUAGE sql AS $$ SELECT 1; $$;"));

        Assert.Equal(0, await this.UpdateAsync(zip));
        var second = new StringWriter();
        Assert.Equal(0, await this.UpdateAsync(zip, second));

        // One row in "T" and two recorded scripts show that neither script ran twice.
        Assert.Equal(1L, await this.db.ScalarAsync("SELECT count(*) FROM \"T\""));
        Assert.Equal(2L, await this.db.ScalarAsync("SELECT count(*) FROM \"__DbUpdater_Scripts\""));
        Assert.Contains("0 script(s) executed, 2 already applied", second.ToString());
    }

    [Fact]
    public async Task FailingScriptIsRolledBackAndNotRecorded()
    {
        var zip = this.Zip("b.zip",
            ("0001_Good.sql", "CREATE TABLE \"Good\" (\"Id\" INT);"),
            ("0002_Bad.sql", "CREATE TABLE \"Half\" (\"Id\" INT); SELECT no_such_function();"));

        // Exit code 1 marks the failure, and only 0001 is recorded.
        Assert.Equal(1, await this.UpdateAsync(zip));
        Assert.Equal(1L, await this.db.ScalarAsync("SELECT count(*) FROM \"__DbUpdater_Scripts\""));
        // to_regclass gives NULL for a missing relation, so "Half", created earlier in the same
        // failing script, was rolled back with it.
        Assert.Equal(System.DBNull.Value, await this.db.ScalarAsync("SELECT to_regclass('\"Half\"')::text"));

        // With no --platform and a bogus connection string, the command also returns 1.
        Assert.Equal(1, await ConsoleHost.RunAsync(["update", zip, "--connection-string=x"], TextWriter.Null, TextWriter.Null));
    }
}
