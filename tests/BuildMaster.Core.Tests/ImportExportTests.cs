/*
 * Exports a database built from the core scripts to a zip file. It then changes a table's rows and
 * a configuration value, imports the zip with true as the second argument, and checks that rows,
 * value and the key sequence are back as exported. The second test asks RestartMan for an import
 * restart and captures what it writes to standard error. TryExtractImportFileName turns that line
 * back into the file name.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Xunit;

namespace BuildMaster.Core.Tests;

[Collection("Database")]
public sealed class ImportExportTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyCoreScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public async Task ExportedFileImportsBackOverChangedData()
    {
        // A table that the core scripts do not create, with a tab inside one value, so the round
        // trip must carry extra tables and keep that tab.
        await this.db.ExecuteAsync("CREATE TABLE \"Items\" (\"Item_Id\" SERIAL PRIMARY KEY, \"Name\" TEXT); INSERT INTO \"Items\" (\"Name\") VALUES ('a'), ('b\tc')");
        DB.Configuration_SetValue("Test.Key", "exported");

        var file = Path.Combine(this.db.DataDirectory, "export.zip");
        using (var stream = File.Create(file))
            await DatabaseExporter.ExportDatabaseAsync(stream, default);

        // Rows and the configuration value change after the export, so the import has something to
        // overwrite.
        await this.db.ExecuteAsync("DELETE FROM \"Items\"; INSERT INTO \"Items\" (\"Name\") VALUES ('x')");
        DB.Configuration_SetValue("Test.Key", "changed");

        var messages = new System.Collections.Generic.List<string>();
        DatabaseImporter.LogMessageHandler = messages.Add;
        // The checks below read the database as soon as BeginImport returns.
        DatabaseImporter.BeginImport(file, true);

        Assert.Equal(2L, await this.db.ScalarAsync("SELECT count(*) FROM \"Items\""));
        Assert.Equal("b\tc", await this.db.ScalarAsync("SELECT \"Name\" FROM \"Items\" WHERE \"Item_Id\" = 2"));
        Assert.Equal("exported", DB.Configuration_GetValue("Test.Key").Value_Text);
        // The key sequence continues after the imported rows.
        Assert.Equal(3, await this.db.ScalarAsync("INSERT INTO \"Items\" (\"Name\") VALUES ('d') RETURNING \"Item_Id\""));
        Assert.Contains("Import complete.", messages);
        Assert.Contains("Import complete.", DatabaseImporter.GetLog());
    }

    [Fact]
    public void ImportRestartHandsTheFileNameToTheSupervisor()
    {
        // Standard error is captured because the restart request writes a line there that names
        // the file.
        var (oldError, error) = (Console.Error, new StringWriter());
        Console.SetError(error);
        try
        {
            RestartMan.RestartProcessAndBeginImport("/data/import.zip");
            Assert.Equal(RestartMan.ImportExitCode, Environment.ExitCode);
        }
        finally
        {
            Console.SetError(oldError);
            // Resets the process exit code so the request does not leave the test run exiting with
            // ImportExitCode.
            Environment.ExitCode = 0;
        }

        // The request also cancels RestartToken.
        Assert.True(RestartMan.RestartToken.IsCancellationRequested);
        Assert.True(RestartMan.TryExtractImportFileName(error.ToString().Trim(), out var fileName));
        Assert.Equal("/data/import.zip", fileName);
        // A line that RestartMan did not write yields no file name.
        Assert.False(RestartMan.TryExtractImportFileName("an ordinary error line", out _));
    }
}
