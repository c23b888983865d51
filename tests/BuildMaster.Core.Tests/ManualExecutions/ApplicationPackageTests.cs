/*
 * Exercises each package execution through a round trip on a folder-backed universal package
 * source. A test queues an export into the feed, then an import, clone or template execution reads
 * from it, and the assertions check the resulting application rows, raft items and releases.
 * InitializeAsync builds a fresh database, registers the feed as a secure resource and seeds one
 * application with a pipeline item and a release, so every test starts from the same source
 * application. RunAsync persists the execution to XML and runs the reloaded copy, so a property
 * that does not survive persistence fails here. Being in the Database collection, these tests do
 * not run in parallel with other classes in that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Applications.ImportExport;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.BuildMaster.Extensibility.ManualExecutions;
using Privobex.BuildMaster.Packages;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensions.PackageSources;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.Core.Tests.ManualExecutions;

/// <summary>The application executions that the backup, restore, clone and apply-template pages queue, on a folder feed.</summary>
[Collection("Database")]
public sealed class ApplicationPackageTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new instance of the class for each fact, so each test gets its own database
    /// and data directory.
    /// </summary>
    private readonly TestDatabase db = new();
    /// <summary>
    /// Id of the secure resource that holds the folder feed; every export and import in this class
    /// points at it.
    /// </summary>
    private int sourceId;
    private int alphaId;

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
        // The feed folder sits under the test's data directory, so each test's packages are kept
        // apart from other tests.
        var source = new UniversalPackageSource { FeedUrl = Path.Combine(this.db.DataDirectory, "feed") };
        // The serialized package source is stored as the resource's configuration, and Value
        // unwraps the returned id.
        this.sourceId = DB.SecureResources_CreateOrUpdateSecureResource("Backups", null, null, "G", source.SerializeToPersistedObjectXml()).Value;
        this.alphaId = (await DB.Applications_CreateApplicationAsync("Alpha", null, null, applicationDescription: "first")).Value;
        // Seeds a pipeline item so the tests can check that raft items travel through export,
        // import and clone.
        RaftItems.WriteItem(RaftItemType.Pipeline, this.alphaId, "Main", "{\"Stages\":[]}");
        DB.Releases_CreateOrUpdateRelease(this.alphaId, "1.0.0", "Main", null);
        // Clears the application cache so later lookups see the application created directly
        // through the data layer.
        ApplicationCache.Invalidate();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public async Task BackupRestoresUnderANewNameWithItsItemsAndHistory()
    {
        // History is included so the release created in setup can come back with the import below.
        await RunAsync(new ExportApplicationExecution { ApplicationIds = [this.alphaId], PackageSourceId = this.sourceId, PackageVersion = "2512.07.5", IncludeHistory = true });
        await RunAsync(new ImportApplicationExecution { ApplicationName = "Beta", PackageSourceId = this.sourceId, PackageName = "Alpha", ImportHistory = true });

        var beta = await DB.Applications_GetApplicationAsync(applicationName: "Beta");
        Assert.Equal("first", beta.Application_Description);
        // The imported application records its source package name and version, and the version is
        // expected normalized: 2512.07.5 becomes 2512.7.5.
        Assert.Equal(("Alpha", "2512.7.5"), (beta.ApplicationConfiguration.ImportedPackageName, beta.ApplicationConfiguration.ImportedPackageVersion));
        Assert.Equal("{\"Stages\":[]}", RaftItems.GetItem(RaftItemType.Pipeline, beta.Application_Id, "Main").Item.ReadAllText());
        Assert.Equal("1.0.0", Assert.Single(DB.Releases_GetReleases(beta.Application_Id)).Release_Number);
    }

    [Fact]
    public async Task RestoringOverAnExistingNameFailsOrRenamesAsAsked()
    {
        await RunAsync(new ExportApplicationExecution { ApplicationIds = [this.alphaId], PackageSourceId = this.sourceId, PackageVersion = "1.0.0" });

        // With no new name given, importing Alpha collides with the existing Alpha, and the
        // default overwrite behavior is expected to throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync(new ImportApplicationExecution { PackageSourceId = this.sourceId, PackageName = "Alpha" }));
        // RenameRestored makes the import choose a free name, expected to be the original name
        // with (2) appended.
        await RunAsync(new ImportApplicationExecution { PackageSourceId = this.sourceId, PackageName = "Alpha", PackageVersion = "1.0.0", OverwriteBehavior = OverwriteBehavior.RenameRestored });
        Assert.NotNull(await DB.Applications_GetApplicationAsync(applicationName: "Alpha (2)"));
    }

    [Fact]
    public async Task CloneCopiesTheItemsAndATemplateWritesOnlyWhatItsOverridesAllow()
    {
        await RunAsync(new CloneApplicationExecution { ApplicationId = this.alphaId, NewApplicationName = "Gamma" });
        var gamma = (await DB.Applications_GetApplicationAsync(applicationName: "Gamma")).Application_Id;
        Assert.True(RaftItems.GetItem(RaftItemType.Pipeline, gamma, "Main").Exists);

        // Adds an item of a second type so the template step can show that one type is copied
        // while pipelines are filtered out.
        RaftItems.WriteItem(RaftItemType.OtterScript, this.alphaId, "Build", "Log-Information hi;");
        // PackageName tpl overrides the default package name; the other tests import by the
        // application name, so that name is the default they rely on.
        await RunAsync(new ExportApplicationExecution { ApplicationIds = [this.alphaId], PackageSourceId = this.sourceId, PackageName = "tpl", PackageVersion = "1.0.0" });
        var empty = (await DB.Applications_CreateApplicationAsync("Delta", null, null)).Value;
        // Overrides with Pipelines set to false must keep the template's pipeline out of the
        // target application.
        await RunAsync(new ApplyTemplateExecution { ApplicationId = empty, PackageSourceId = this.sourceId, PackageName = "tpl", PackageVersion = "1.0.0", Overrides = new ApplyTemplateOverrides { Pipelines = false } });

        Assert.False(RaftItems.GetItem(RaftItemType.Pipeline, empty, "Main").Exists);
        Assert.True(RaftItems.GetItem(RaftItemType.OtterScript, empty, "Build").Exists);
    }

    /// <summary>Runs the execution as the service does: stored as persisted XML, read back, run with its own log.</summary>
    private static async Task RunAsync(GeneralExecution execution)
    {
        // The execution is serialized first and the deserialized copy is run, matching the service
        // path.
        var xml = execution.SerializeToPersistedObjectXml();
        // The manual execution row supplies the id that ties the log and the context to this run.
        int id = DB.Executions_CreateManualExecution("Application", xml, true).Value;
        using var log = ScopedExecutionLog.Create(id);
        await xml.DeserializeFromPersistedObjectXml<GeneralExecution>(true).ExecuteAsync(new Context(id, log));
        // Completes the scoped log after a successful run so its entries are written before the
        // test asserts.
        await log.CompleteAllAsync();
    }

    /// <summary>
    /// Minimal context for running the execution: it carries the given id and log and a token that
    /// is never cancelled.
    /// </summary>
    private sealed class Context(int executionId, ScopedExecutionLog log) : IGeneralExecutionContext
    {
        public int ExecutionId { get; } = executionId;
        public CancellationToken CancellationToken => default;
        public ScopedExecutionLog Log { get; } = log;
    }
}
