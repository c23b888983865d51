/*
 * Tests the configuration file deploy execution against a server backed by a local agent. Setup
 * creates an application with one variable, a configuration file with two instances whose contents
 * reference variables, and a server record whose agent configuration is a serialized LocalAgent.
 * RunAsync persists and reloads the execution as the service would and returns the execution id,
 * so the recorded deployment can be matched to it. The passing test checks both the written file
 * and the deployment history row, and the failing test checks that a bad instance or version
 * leaves neither behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Extensibility.ManualExecutions;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.Core.Tests.ManualExecutions;

/// <summary>The execution that the configuration file deploy page queues: a version, its variables replaced, written to a server.</summary>
[Collection("Database")]
public sealed class DeployConfigFileExecutionTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();
    private int applicationId;
    private int fileId;
    private int serverId;

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
        this.applicationId = (await DB.Applications_CreateApplicationAsync("Alpha", null, null)).Value;
        ApplicationCache.Invalidate();
        // This application-level variable is what the Test instance's $Greeting reference resolves
        // to.
        DB.Variables_CreateOrUpdateVariable("Greeting", "S", "hello"u8.ToArray(), Application_Id: this.applicationId);
        this.fileId = (await DB.ConfigurationFiles_CreateConfigurationFileAsync(this.applicationId, "app.config")).Value;
        await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(this.fileId, "Test", null, fileContents: "say $Greeting");
        // The Broken instance references a variable that is defined nowhere, so variable
        // replacement must fail for it.
        await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(this.fileId, "Broken", null, fileContents: "say $NoSuchVariable");
        // The server's agent is a local agent, so the deploy writes to this machine's file system.
        this.serverId = DB.Servers_CreateOrUpdateServer("local", Persistence.SerializeToPersistedObjectXml(new LocalAgent())).Value;
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public async Task TheVersionIsWrittenWithItsVariablesAndRecordedInTheHistory()
    {
        // Two levels below the data directory that do not exist yet, so the deploy has to create
        // them before writing.
        var directory = Path.Combine(this.db.DataDirectory, "deploy", "conf");

        var executionId = await RunAsync(new DeployConfigFileExecution { ConfigFileId = this.fileId, InstanceName = "Test", Version = 1, DeployPath = directory, FileName = "app.config", ServerId = this.serverId });

        // $Greeting is replaced by its application value.
        Assert.Equal("say hello", File.ReadAllText(Path.Combine(directory, "app.config")));
        var deployment = Assert.Single(DB.ConfigurationFiles_GetConfigurationFileDeployments(this.applicationId, this.fileId));
        // The tuple compares the whole history row at once; the application id is cast to int? to
        // match the nullable column.
        Assert.Equal(("Test", 1, executionId, Path.Combine(directory, "app.config"), "local", (int?)this.applicationId),
            (deployment.Instance_Name, deployment.Version_Number, deployment.Execution_Id, deployment.DeployedTo_Path, deployment.Server_Name, deployment.Application_Id));
    }

    [Fact]
    public async Task AVersionWhoseVariablesCannotBeReplacedIsNeitherWrittenNorRecorded()
    {
        var directory = Path.Combine(this.db.DataDirectory, "broken");

        // Both runs are expected to fail with InvalidOperationException: the first on an
        // unresolved variable, the second on a version number the Test instance was never given.
        await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync(new DeployConfigFileExecution { ConfigFileId = this.fileId, InstanceName = "Broken", Version = 2, DeployPath = directory, FileName = "app.config", ServerId = this.serverId }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync(new DeployConfigFileExecution { ConfigFileId = this.fileId, InstanceName = "Test", Version = 9, DeployPath = directory, FileName = "app.config", ServerId = this.serverId }));

        // Neither failed run may leave a written file or a history row behind.
        Assert.False(File.Exists(Path.Combine(directory, "app.config")));
        Assert.Empty(DB.ConfigurationFiles_GetConfigurationFileDeployments(this.applicationId, this.fileId));
    }

    /// <summary>Runs the execution as the service does: stored as persisted XML, read back, run with its own log.</summary>
    private static async Task<int> RunAsync(GeneralExecution execution)
    {
        var xml = execution.SerializeToPersistedObjectXml();
        // The returned id is the value the deployment row's Execution_Id is expected to carry.
        int id = DB.Executions_CreateManualExecution("Deploy Configuration File", xml).Value;
        using var log = ScopedExecutionLog.Create(id);
        await xml.DeserializeFromPersistedObjectXml<GeneralExecution>(true).ExecuteAsync(new Context(id, log));
        await log.CompleteAllAsync();
        return id;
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
