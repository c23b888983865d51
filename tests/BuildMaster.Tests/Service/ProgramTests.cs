/*
 * Drives the buildmaster command line in-process by calling Program.Main with argument arrays and
 * capturing everything it prints. Each test gets its own TestDatabase, created in InitializeAsync
 * and removed in DisposeAsync through xUnit's IAsyncLifetime, and the Database collection keeps
 * these tests from running in parallel with the others in that collection. RunAsync sends
 * Console.Out and Console.Error into one StringWriter, so assertions see both streams mixed
 * together, and it restores them even if Main throws. The tests cover an unknown command, the
 * embedded-database upgrade, the schema-updater pass-through, database dump, export, restore and
 * import, and hosting the service until its supervisor process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using BuildMaster.Core.Tests;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data.Embedded;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Xunit;

namespace BuildMaster.Tests.Service;

/// <summary>The <c>buildmaster</c> commands, each run through <see cref="Program.Main"/>.</summary>
[Collection("Database")]
public sealed class ProgramTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public Task InitializeAsync() => this.db.InitializeAsync();
    public Task DisposeAsync() => this.db.DisposeAsync();

    /// <summary>
    /// Returns Main's exit code and all console text written during the call. Console redirection
    /// is process-wide, so text that other threads write while Main runs also lands in this buffer.
    /// </summary>
    private static async Task<(int ExitCode, string Output)> RunAsync(params string[] args)
    {
        var output = new StringWriter();
        var (stdout, stderr) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            return (await Program.Main(args), output.ToString());
        }
        finally
        {
            // Restoring the streams in finally keeps a command that throws from leaving later
            // tests writing into this test's buffer.
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    /// <summary>
    /// Runs the inedosql update command with the script archive from the test output folder against
    /// this test's database on the pgsql platform. The test calls it twice, and the second run must
    /// find nothing left to apply.
    /// </summary>
    private Task<(int, string)> PassThroughAsync() => RunAsync("inedosql", "update", Path.Combine(AppContext.BaseDirectory, "SqlScriptsPostgres.zip"), "--platform=pgsql", "--connection-string=" + this.db.ConnectionString);

    [Fact]
    public async Task UnknownCommandPrintsTheHelp()
    {
        var (exitCode, output) = await RunAsync("bogus");
        // An unknown command must return -1 and print the help text, which lists upgradedb,
        // together with the error line.
        Assert.Equal(-1, exitCode);
        Assert.Contains("upgradedb", output);
        Assert.Contains("Unknown command: bogus", output);
    }

    [Fact]
    public async Task UpgradeDbWithoutAConnectionStringCreatesTheEmbeddedDatabaseThenFindsItCurrent()
    {
        // Deleting the shared config file makes upgradedb run with no connection string, and the
        // test then expects the embedded database to be configured.
        File.Delete(SharedConfig.ConfigFilePath);
        try
        {
            // The first run must return 1000 rather than 0. The second run finds the schema
            // current, returns 0 and reports the program assembly's version.
            Assert.Equal(1000, (await RunAsync("upgradedb")).ExitCode);
            Assert.True(EmbeddedDatabaseMan.IsConfigured);

            var (exitCode, output) = await RunAsync("upgradedb");
            Assert.Equal(0, exitCode);
            Assert.Contains($"Current DB schema version is {typeof(Program).Assembly.GetName().Version}.", output);
        }
        finally
        {
            // Stopping the embedded database in finally keeps it from outliving the test when an
            // assertion fails.
            await EmbeddedDatabaseMan.StopDatabaseAsync();
        }
    }

    [Fact]
    public async Task PassThroughRunsTheSchemaUpdaterAndResetAdminPasswordLetsTheAdministratorSignIn()
    {
        var (exitCode, output) = await this.PassThroughAsync();
        Assert.Equal(0, exitCode);
        Assert.Contains("0 already applied", output);
        // Item2 is the output of the second pass, which must execute no scripts because the first
        // pass applied them all.
        Assert.Contains("0 script(s) executed", (await this.PassThroughAsync()).Item2);

        Assert.Equal(0, (await RunAsync("resetadminpassword")).ExitCode);
        // GetUser's result is null-conditional, so a failed lookup yields a null bool? and
        // Assert.True fails instead of the test throwing.
        Assert.True(BuiltInDirectory.GetUser("Admin", "Admin")?.IsMemberOfGroup("Administrators"));
    }

    [Fact]
    public async Task DatabaseCommandsRoundTripTwoApplicationsAndRefuseMissingOrExistingFiles()
    {
        await this.db.ApplyAllScriptsAsync();
        await this.db.ExecuteAsync("INSERT INTO \"Applications\" (\"Application_Name\") VALUES ('Alpha'), ('Beta')");
        // string_agg ordered by name gives one text, "Alpha,Beta", that can be compared whatever
        // order the rows come back in.
        var names = "SELECT string_agg(\"Application_Name\", ',' ORDER BY \"Application_Name\") FROM \"Applications\"";
        var dump = Path.Combine(this.db.DataDirectory, "buildmaster.dump");
        var export = Path.Combine(this.db.DataDirectory, "export.zip");

        Assert.Equal(0, (await RunAsync("database", "dump", "--file=" + dump)).ExitCode);
        Assert.Equal(0, (await RunAsync("database", "export", "--file=" + export)).ExitCode);
        // A second export to the same file must return -1. Only the last line of the trimmed
        // output is compared, so any help or log text printed before it does not matter.
        Assert.Equal((-1, "--file: File already exists"), ((await RunAsync("database", "export", "--file=" + export)) is var e ? (e.ExitCode, e.Output.Trim().Split('\n')[^1].Trim()) : default));
        // Import of a missing file must return exactly -1, while restore of a missing file only
        // has to return something other than 0.
        Assert.Equal(-1, (await RunAsync("database", "import", "--file=" + dump + ".missing")).ExitCode);
        Assert.NotEqual(0, (await RunAsync("database", "restore", "--file=" + dump + ".missing")).ExitCode);

        // Removing Beta and then restoring the dump must bring it back. Deleting all rows and then
        // importing the export checks the second format in the same way.
        await this.db.ExecuteAsync("DELETE FROM \"Applications\" WHERE \"Application_Name\" = 'Beta'");
        Assert.Equal(0, (await RunAsync("database", "restore", "--file=" + dump)).ExitCode);
        Assert.Equal("Alpha,Beta", await this.db.ScalarAsync(names));

        await this.db.ExecuteAsync("DELETE FROM \"Applications\"");
        Assert.Equal(0, (await RunAsync("database", "import", "--file=" + export)).ExitCode);
        Assert.Equal("Alpha,Beta", await this.db.ScalarAsync(names));
    }

    [Fact]
    public async Task RunUnsupervisedHostsTheServiceUntilItsSupervisorExits()
    {
        await this.db.ApplyAllScriptsAsync();
        // Seeds an execution row with run state code 'X' and returns its id. The test then waits
        // for the started service to change that code to 'C'.
        var leftRunning = await this.db.ScalarAsync("INSERT INTO \"Executions\" (\"ExecutionMode_Code\", \"ExecutionRunState_Code\", \"CreatedOn_Date\", \"Start_Date\") VALUES ('M', 'X', now(), now()) RETURNING \"Execution_Id\"");
        // A sleep process serves as the supervisor: run keeps going while this PID lives, and
        // killing the process must end run.
        using var supervisor = Process.Start("sleep", "30");

        // run blocks its caller until the host stops once nothing before it waits (the schema is current)
        var run = Task.Run(() => RunAsync("run", "serviceonly", "--unsupervised", "--supervisorPid=" + supervisor.Id));
        var query = $"SELECT \"ExecutionRunState_Code\" FROM \"Executions\" WHERE \"Execution_Id\" = {leftRunning}";
        // Polls up to 200 times at 100 ms intervals, about 20 seconds, until the row's state
        // becomes C.
        for (int i = 0; i < 200 && (string)await this.db.ScalarAsync(query) != "C"; i++)
            await Task.Delay(100);
        Assert.Equal("C", await this.db.ScalarAsync(query));
        // run must still be going after the row has changed, which shows it blocks while the
        // supervisor lives.
        Assert.False(run.IsCompleted);

        supervisor.Kill();
        // WhenAny must return run itself rather than the 30-second delay, which proves run ended
        // after the supervisor was killed.
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(30000)));
        Assert.Contains("Current DB schema version is", (await run).Output);
    }
}
