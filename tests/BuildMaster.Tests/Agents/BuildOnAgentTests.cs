using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BuildMaster.Core.Tests;
using Privobex.Agents;
using Privobex.BuildMaster;
using Privobex.BuildMaster.ClusterManagement;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.BuildMaster.Windows.ServiceApplication.Agents;
using Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.Tests.Agents;

/// <summary>A build's script that runs a command on a server whose agent is the stand-in remote agent.</summary>
[Collection("Database")]
public sealed class BuildOnAgentTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();
    /// <summary>
    /// A fresh 32-byte key per test instance. The same bytes go to the agent process on its command
    /// line and into the server's TcpAgent, so both ends share it.
    /// </summary>
    private readonly byte[] key = RandomNumberGenerator.GetBytes(32);
    private Process standIn;
    private Runners runners;

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
        // These caches are static, so entries built against an earlier test's database would
        // otherwise carry over into this one.
        ApplicationCache.Invalidate();
        RaftId.InvalidateCache();
        PipelineCache.InvalidateAll();
        // this test assembly, copied under another name, stands as the extension with the operation
        var extensions = Directory.CreateDirectory(Path.Combine(this.db.DataDirectory, "Extensions")).FullName;
        File.Copy(typeof(BuildOnAgentTests).Assembly.Location, Path.Combine(extensions, "AgentTestOperations.dll"));
        ExtensionsManager.SetEnvironmentConfiguration(extensions, Path.Combine(this.db.DataDirectory, "Cache"), BuildMasterConfig.Extensions.BuiltInExtensionsPath);
        // The Run-Command operation comes from the copied assembly, so loading finishes before any
        // build runs.
        await ExtensionsManager.WaitForInitializationAsync();
        // Without a registered factory, the server's TcpAgent has nothing to open its connection.
        AgentConnectionFactory.Register<TcpAgent>(PrivobexAgentConnection.CreateAsync);
    }

    public async Task DisposeAsync()
    {
        // runners stays null if the test failed before reaching them.
        this.runners?.Dispose();
        AgentHosts.Stop(this.standIn);
        await this.db.DisposeAsync();
    }

    [Fact]
    public async Task BuildScriptRunsCommandOnStandInAgent()
    {
        var log = await this.RunBuildOnStandInAsync("AgentTests::Run-Command (FileName: /bin/echo, Arguments: ran on the agent);");

        Assert.Contains("ran on the agent", log);
        Assert.Contains("exit code 0", log);
    }

    [Fact]
    public async Task BuildCreatesAnArtifactFromTheAgentsFilesAndDeploysItToAFolderThere()
    {
        var source = Directory.CreateDirectory(Path.Combine(this.db.DataDirectory, "remote-out")).FullName;
        File.WriteAllText(Path.Combine(source, "index.html"), "served by the agent");
        BuildMasterConfig.Artifacts.BasePath = Path.Combine(this.db.DataDirectory, "artifacts");
        var site = Path.Combine(this.db.DataDirectory, "remote-site");

        // The agent process runs on this machine, so the artifact's source and the deploy folder
        // are local paths that the test can prepare and read back.
        await this.RunBuildOnStandInAsync($"Create-Artifact(From: \"{source}\");\nDeploy-Artifact(To: \"{site}\");");

        Assert.Equal("served by the agent", File.ReadAllText(Path.Combine(site, "index.html")));
    }

    [Fact]
    public async Task AShellScriptAssetRunsOnTheLocalServerAndOnTheAgentsServer()
    {
        var local = Directory.CreateDirectory(Path.Combine(this.db.DataDirectory, "local-work")).FullName;
        var remote = Path.Combine(this.db.DataDirectory, "remote-work");
        // A server named localhost with a local agent, for the script's "for server localhost"
        // block. The execution's own server stays the remote one.
        DB.Servers_CreateOrUpdateServer("localhost", new Privobex.BuildMaster.Extensibility.Agents.Local.LocalAgent().SerializeToPersistedObjectXml(), true, false, null, null, null, null);

        // Doubled braces are literal braces in the interpolated string. The first SHCall runs on
        // the execution's server in $Here; the second switches to localhost and another directory.
        var log = await this.RunBuildOnStandInAsync(
            $"set $Here = \"{remote}\";\nfor directory $Here {{ SHCall where (Arguments: agent); }}\nfor server localhost {{ for directory \"{local}\" {{ SHCall where.sh (Arguments: local); }} }}",
            () => RaftItems.WriteItem(RaftItemType.Script, 1, "where.sh", "echo \"$1 in $(pwd)\" > ran.txt\ncat ran.txt\n"));

        // The test never creates remote-work. The ran.txt inside it names that directory as pwd,
        // so it comes from the run on the agent's server.
        Assert.Equal($"agent in {remote}", File.ReadAllText(Path.Combine(remote, "ran.txt")).Trim());
        Assert.Equal($"local in {local}", File.ReadAllText(Path.Combine(local, "ran.txt")).Trim());
        Assert.Contains($"agent in {remote}", log);
    }

    /// <summary>Runs <paramref name="script"/> as a build's script on a server whose agent is the stand-in; its log, once it succeeded.</summary>
    private async Task<string> RunBuildOnStandInAsync(string script, Action beforeBuild = null)
    {
        // The port is chosen once and given both to the agent process and to the server's
        // TcpAgent.
        int port = AgentHosts.FreePort();
        // The first argument is the output text awaited before the process counts as started. The
        // agent's files live under the test's data directory.
        this.standIn = await AgentHosts.StartStandInAsync("Listening on", "--port", port.ToString(), "--key", AgentEndpoint.FormatEncryptionKey(this.key), "--root", Path.Combine(this.db.DataDirectory, "agent"));

        // Application 1 is inserted directly; the pipeline, script, build and assets below all use
        // that id.
        await this.db.ExecuteAsync("INSERT INTO \"Applications\" (\"Application_Id\", \"Application_Name\") VALUES (1, 'App');");
        RaftItems.WriteItem(RaftItemType.Pipeline, 1, "Main", new Pipeline { Stages = { new PipelineStage { Name = "Integration" } } }.ToJson());
        int environmentId = DB.Environments_CreateOrUpdateEnvironment("Integration", null, null, null, null).Value;
        // Passing the environment id as text puts the server in the Integration environment. The
        // key is the one the agent process was given.
        int serverId = DB.Servers_CreateOrUpdateServer("remote", new TcpAgent { HostName = "127.0.0.1", Port = port, EncryptionKey = this.key }.SerializeToPersistedObjectXml(), true, false, $"{environmentId}", null, null, null).Value;
        RaftItems.WriteItem(RaftItemType.OtterScript, 1, "Build", script);
        beforeBuild?.Invoke();
        var build = await BuildModel.CreateBuildAsync(1, null, null, "Main", new Dictionary<string, string>(), null);
        int executionId = await new DB.Context().Builds_CreateBuildExecutionAsync(build.BuildId, "Build", serverId, "alice");

        // executions wait for their server's first scan, and finished ones wake the event listener and promotion runners
        this.runners = new Runners(new ExecutionDispatcherRunner(), new ServerCheckerRunner(), new EventListenerRunner(), new ScheduledPromotionRunner());
        // Started before the runners, so the RunExecuter call below can reach them.
        await BuildMasterServiceMessengerServer.InitializeAndStartServiceMessengerAsync(this.runners);
        this.runners.Start();
        BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher");
        // Polls every 200 ms for up to 60 s until the run state is C. A timeout falls through, and
        // the status check below then fails with the log as its message.
        for (var until = DateTime.UtcNow.AddSeconds(60); DB.Executions_GetExecution(executionId).ExecutionRunState_Code != "C" && DateTime.UtcNow < until;)
            await Task.Delay(200);

        var log = string.Join("\n", (await DB.Executions_GetLogEntriesAsync(executionId, null, null, true)).Select(e => Encoding.UTF8.GetString(e.LogEntry_Text ?? [])));
        Assert.True(DB.Executions_GetExecution(executionId).ExecutionStatus_Code == "S", log);
        return log;
    }

    private sealed class Runners(params TaskRunner[] runners) : TaskRunnerManager(runners);
}

/// <summary>Runs a program on the execution's server through its agent, logging each line it writes.</summary>
[ScriptAlias("Run-Command")]
[ScriptNamespace("AgentTests")]
public sealed class RunCommandOperation : Operation, IExecutingOperation
{
    public string FileName { get; set; }
    public string Arguments { get; set; }

    public async Task ExecuteAsync(IOperationExecutionContext context)
    {
        // The cast throws for any context that is not a BuildMasterExecutionContext.
        var processes = await ((BuildMasterExecutionContext)context).Agent.GetServiceAsync<IRemoteProcessExecuter>();
        using var process = processes.CreateProcess(new RemoteProcessStartInfo { FileName = this.FileName, Arguments = this.Arguments });
        // Attached before StartAsync so that no early output line is missed.
        process.OutputDataReceived += (_, e) => this.LogInformation(e.Data);
        await process.StartAsync();
        await process.WaitAsync();
        // The test looks for "exit code 0" in the log.
        this.LogInformation("exit code " + process.ExitCode);
    }

    public ExecutingOperationProgress GetProgress() => null;
}
