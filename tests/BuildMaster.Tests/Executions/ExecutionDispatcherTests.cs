/*
 * Runs the execution dispatcher end to end against a test database. InitializeAsync clears the
 * caches, points the extension, cache and temp paths into the database's data directory, and seeds
 * application 1 with a one-stage "Main" pipeline, an "Integration" environment and a local-agent
 * server. It then starts the service messenger and the runners. Each test stores scripts or
 * inserts rows that leave an execution pending, and DispatchAsync wakes the dispatcher by name and
 * polls until the run-state code reads "C". The test then checks status codes, log text, written
 * files or database rows. PackagedHello is the operation that one test packs, from this very test
 * assembly, into an extension package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BuildMaster.Core.Tests;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.ClusterManagement;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Extensibility.ManualExecutions;
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Pipelines.Events;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Diagnostics;
using Privobex.Extensibility.DatabaseConnections;
using Privobex.Security;
using System.Reflection;
using Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates;
using Privobex.ExecutionEngine;
using Privobex.Web.Controls;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.Tests.Executions;

/// <summary>
/// The execution dispatcher as the service runs it: pending executions in a test database, picked up
/// by the dispatcher and run on the local agent.
/// </summary>
[Collection("Database")]
public sealed class ExecutionDispatcherTests : IAsyncLifetime
{
    /// <summary>
    /// The database this test instance owns; InitializeAsync creates it and DisposeAsync disposes
    /// it, and its DataDirectory roots every folder the tests write to.
    /// </summary>
    private readonly TestDatabase db = new();
    /// <summary>
    /// Held for the whole test so the messenger can wake these runners by name and DisposeAsync can
    /// stop them before the database goes away.
    /// </summary>
    private Runners runners;
    /// <summary>
    /// The server that CreateBuildExecutionAsync runs builds on; InitializeAsync sets it to
    /// "localhost", and a test may replace it before it creates its build.
    /// </summary>
    private int serverId;

    public async Task InitializeAsync()
    {
        // The database must exist and carry every schema script before the cache resets and seed
        // statements below touch it.
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
        // Cleared before any seeding, so that nothing cached while an earlier test's database was
        // current is read against this one.
        ApplicationCache.Invalidate();
        RaftId.InvalidateCache();
        PipelineCache.InvalidateAll();
        UserContext.InvalidateCache();
        // The folder is created first so SetEnvironmentConfiguration gets a path that exists; the
        // built-in extensions path stays the configured one.
        var extensions = Path.Combine(this.db.DataDirectory, "Extensions");
        Directory.CreateDirectory(extensions);
        ExtensionsManager.SetEnvironmentConfiguration(extensions, Path.Combine(this.db.DataDirectory, "Cache"), BuildMasterConfig.Extensions.BuiltInExtensionsPath);
        // Executions write their working files under this test's data directory rather than a
        // shared location.
        BuildMasterConfig.System.ServiceTempPath = Path.Combine(this.db.DataDirectory, "Temp");

        // Inserted with a fixed id of 1, because every helper and test below addresses the
        // application as 1.
        await this.db.ExecuteAsync("INSERT INTO \"Applications\" (\"Application_Id\", \"Application_Name\") VALUES (1, 'App');");
        // The default pipeline has a single "Integration" stage and no targets; tests that need a
        // target or listeners overwrite this same "Main" item.
        RaftItems.WriteItem(RaftItemType.Pipeline, 1, "Main", new Pipeline { Stages = { new PipelineStage { Name = "Integration" } } }.ToJson());
        // The environment id is kept only to tie the local server to it in the next call.
        int environmentId = DB.Environments_CreateOrUpdateEnvironment("Integration", null, null, null, null).Value;
        // The server's environments are passed as the id formatted as text, so "localhost" belongs
        // to "Integration" and can be picked by name in stage targets.
        this.serverId = DB.Servers_CreateOrUpdateServer("localhost", new LocalAgent().SerializeToPersistedObjectXml(), true, false, $"{environmentId}", null, null, null).Value;

        // All five runners are registered with one manager; the tests wake them through the
        // messenger by names such as "Execution Dispatcher" and "Server Checker".
        this.runners = new Runners(new ExecutionDispatcherRunner(), new EventListenerRunner(), new ScheduledPromotionRunner(), new PipelineStageValidatorRunner(), new ServerCheckerRunner());
        // The messenger is started with the runners before they start, so the first RunExecuter
        // call from a test already has a receiver.
        await BuildMasterServiceMessengerServer.InitializeAndStartServiceMessengerAsync(this.runners);
        this.runners.Start();
    }

    public async Task DisposeAsync()
    {
        this.runners.Dispose();
        await this.db.DisposeAsync();
    }

    [Fact]
    public async Task BuildScriptRunsOnTheLocalAgentAndItsLogAndStatusAreRecorded()
    {
        // The status code is read only after DispatchAsync has seen run state "C", so it is the
        // final one.
        var execution = await this.DispatchAsync(await this.CreateBuildExecutionAsync("Log-Information \"hello from the build\";"));

        Assert.Equal("S", execution.ExecutionStatus_Code);
        Assert.Contains("hello from the build", await this.GetLogTextAsync(execution.Execution_Id));
    }

    [Fact]
    public async Task BuildScriptRunsOnAServerInNoEnvironment()
    {
        // as a fresh install's local server
        this.serverId = DB.Servers_CreateOrUpdateServer("unassigned", new LocalAgent().SerializeToPersistedObjectXml(), true, false, null, null, null, null).Value;

        var execution = await this.DispatchAsync(await this.CreateBuildExecutionAsync("Log-Information \"hello from unassigned\";"));

        Assert.Equal("S", execution.ExecutionStatus_Code);
        Assert.Contains("hello from unassigned", await this.GetLogTextAsync(execution.Execution_Id));
    }

    [Fact]
    public async Task AnOperationOfAnExtensionPackageInstalledNowRunsInABuild()
    {
        // the package as the feed gives it, with this assembly as the extension, put in the extensions folder and reloaded
        var extensions = Path.Combine(this.db.DataDirectory, "Extensions");
        // A package file is built in the extensions folder with a single entry, this test assembly
        // under "package/", so PackagedHello becomes an extension operation.
        using (var zip = System.IO.Compression.ZipFile.Open(Path.Combine(extensions, "PackagedOps.upack"), System.IO.Compression.ZipArchiveMode.Create))
            System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zip, typeof(PackagedHello).Assembly.Location, "package/PackagedOps.dll");
        (BuildMasterConfig.Extensions.ExtensionsPath, BuildMasterConfig.Extensions.CommonCachePath) = (extensions, Path.Combine(this.db.DataDirectory, "Cache"));
        ExtensionsManager.Reload();

        // The namespace and name match the ScriptNamespace and ScriptAlias attributes on
        // PackagedHello; the build can only succeed if the reloaded package was loaded.
        var execution = await this.DispatchAsync(await this.CreateBuildExecutionAsync("PackagedOps::Packaged-Hello;"));

        Assert.Equal("S", execution.ExecutionStatus_Code);
        Assert.Contains("hello from the package", await this.GetLogTextAsync(execution.Execution_Id));
    }

    [Fact]
    public async Task FailingScriptRecordsErrorWithTheFailingLine()
    {
        // Three script lines; only the error line's text is asserted, together with the final
        // status differing from the success case.
        var execution = await this.DispatchAsync(await this.CreateBuildExecutionAsync("Log-Information \"first\";\nLog-Error \"the step that failed\";\nLog-Information \"after\";"));

        Assert.Equal("E", execution.ExecutionStatus_Code);
        Assert.Contains("the step that failed", await this.GetLogTextAsync(execution.Execution_Id));
    }

    [Fact]
    public async Task AServerNamedTwiceInAnotherLetterCaseRunsBothBlocks()
    {
        // The same server written in two letter cases; "second block" in the log shows the second
        // block ran and was not dropped as a repeat of the first.
        var execution = await this.DispatchAsync(await this.CreateBuildExecutionAsync("for server LOCALHOST { Log-Information \"first block\"; }\nfor server LocalHost { Log-Information \"second block\"; }"));

        Assert.Equal("S", execution.ExecutionStatus_Code);
        Assert.Contains("second block", await this.GetLogTextAsync(execution.Execution_Id));
    }

    [Fact]
    public async Task CanceledExecutionStops()
    {
        // LongScript logs "waiting" and then loops long enough to still be running when it is
        // cancelled.
        var executionId = await this.CreateBuildExecutionAsync(LongScript);
        BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher");
        // The cancel must land while the script is mid-run, so the test waits until the first log
        // line appears.
        await WaitForAsync(async () => (await this.GetLogTextAsync(executionId)).Contains("waiting"));

        await new DB.Context().Executions_CancelExecutionAsync(executionId);
        // Dispatching again wakes the dispatcher so it can act on the cancellation; it returns
        // once the run state reaches "C".
        await this.DispatchAsync(executionId);

        // "not reached" is logged only after all 9,000,000 loop iterations, so its absence shows
        // the run was stopped partway.
        Assert.DoesNotContain("not reached", await this.GetLogTextAsync(executionId));
    }

    [Fact]
    public async Task PipelineStageTargetRunsItsScriptOnTheTargetServer()
    {
        var promotionId = await this.PromoteNewBuildAsync(deploysTarget: true);
        // The doubled braces leave a literal {0} in the row text, which CreateExecutionAsync fills
        // with the new execution's id; the row ties the execution to the promotion and names the
        // "Build" script.
        var executionId = await this.CreateExecutionAsync("B", $"INSERT INTO \"PipelineStageTargetExecutions\" VALUES ({{0}}, {promotionId}, NULL, 0, 'Build')");

        Assert.Equal("S", (await this.DispatchAsync(executionId)).ExecutionStatus_Code);
        Assert.Contains("deployed", await this.GetLogTextAsync(executionId));
    }

    [Fact]
    public async Task StageDeploymentDeploysItsTargetsAndCompletesThePromotion()
    {
        var promotionId = await this.PromoteNewBuildAsync(deploysTarget: true);
        // A stage execution for the promotion; the dispatcher creates the target executions, which
        // point back to it through PipelineStageDeploymentExecution_Id.
        var executionId = await new DB.Context().Builds_CreateStageExecutionAsync(promotionId, null, null, "alice");

        Assert.Equal("S", (await this.DispatchAsync(executionId)).ExecutionStatus_Code);
        // Exactly one target execution is expected; the cast assumes the scalar is an int.
        var targetExecutionId = (int)await this.db.ScalarAsync($"SELECT \"Execution_Id\" FROM \"PipelineStageTargetExecutions\" WHERE \"PipelineStageDeploymentExecution_Id\" = {executionId}");
        Assert.Contains("deployed", await this.GetLogTextAsync(targetExecutionId));
        // Polled, because the promotion status may change only after the stage execution's run
        // state reaches "C".
        await WaitForAsync(() => Task.FromResult(DB.Builds_GetPromotion(promotionId).PromotionStatus_Name == "Completed"));
    }

    [Fact]
    public async Task StageScriptSeesPipelineConstantPromptedValueReleaseVariableAndEachServersOwnVariable()
    {
        var environmentId = DB.Environments_GetEnvironments().Single(e => e.Environment_Name == "Integration").Environment_Id;
        // A second local-agent server in "Integration", so that the target can name two servers.
        var secondId = DB.Servers_CreateOrUpdateServer("second", new LocalAgent().SerializeToPersistedObjectXml(), true, false, $"{environmentId}", null, null, null).Value;
        // as the server pages do when they save a server: the service scans it before a deployment uses it
        BuildMasterServiceMessenger.RunExecuter("Server Checker");
        // Two values under the same name "probe", each bound to one server, so each server's run
        // must log its own value.
        DB.Variables_CreateOrUpdateVariable("probe", "S", Encoding.UTF8.GetBytes("probe-localhost"), Server_Id: this.serverId);
        DB.Variables_CreateOrUpdateVariable("probe", "S", Encoding.UTF8.GetBytes("probe-second"), Server_Id: secondId);
        // The target runs the "Build" script on both named servers.
        var target = new PipelineStageTarget { ScriptId = "Build", EnvironmentName = "Integration", DefaultServerContext = DefaultTargetServerContext.SpecificServersByName, ServerNames = ["localhost", "second"] };
        var pipeline = new Pipeline { Stages = { new PipelineStage { Name = "Integration", Targets = { target } } } };
        // A constant deploy-time template variable; "gold" is its initial value, and it should
        // appear in every run.
        pipeline.TemplateVariables.Add(new TemplateVariable { Name = "Tier", Type = VariableTemplateType.Constant, Usage = TemplateVariableUsage.Deploy, InitialValue = "gold" });
        RaftItems.WriteItem(RaftItemType.Pipeline, 1, "Main", pipeline.ToJson());
        // The script logs one value from each source: the pipeline constant, the prompted Ticket,
        // the release variable and the per-server probe.
        RaftItems.WriteItem(RaftItemType.OtterScript, 1, "Build", "Log-Information \"$Tier $Ticket $Codename $probe\";");
        DB.Releases_CreateOrUpdateRelease(1, "1.0", "Main", null);
        DB.Variables_CreateOrUpdateReleaseVariable(DB.Releases_GetReleaseSlim(1, "1.0").Release_Id, "Codename", "S", Encoding.UTF8.GetBytes("otter"));

        // Two deployments with different tickets show that the prompted value is taken per
        // deployment rather than kept from the first.
        foreach (var ticket in new[] { "T-1", "T-2" })
        {
            var build = await BuildModel.CreateBuildAsync(1, "1.0", null, null, new Dictionary<string, string>(), null);
            // PromoteBuildAsync returns what DeployBuildAsync needs, and the dictionary supplies
            // the prompted Ticket value for this deployment.
            var executionId = await build.DeployBuildAsync(await build.PromoteBuildAsync("Integration"), new Dictionary<string, string> { ["Ticket"] = ticket });

            Assert.Equal("S", (await this.DispatchAsync(executionId)).ExecutionStatus_Code);
            // One target execution covers both servers, so its single log must hold both servers'
            // lines, as the next two asserts check.
            var log = await this.GetLogTextAsync((int)await this.db.ScalarAsync($"SELECT \"Execution_Id\" FROM \"PipelineStageTargetExecutions\" WHERE \"PipelineStageDeploymentExecution_Id\" = {executionId}"));
            Assert.Contains($"gold {ticket} otter probe-localhost", log);
            Assert.Contains($"gold {ticket} otter probe-second", log);
        }
    }

    [Fact]
    public async Task ScheduledPromotionKeepsItsComment()
    {
        var build = await BuildModel.CreateBuildAsync(1, null, null, "Main", new Dictionary<string, string>(), null);
        // Scheduled a minute in the past, so the promotion is already due when the runner runs.
        DB.Promotions_SchedulePromotion(build.BuildId, "Integration", DateTime.UtcNow.AddMinutes(-1), "ship it");

        // Run is called directly rather than waiting for the runner's own schedule.
        ScheduledPromotionRunner.Run();

        // Polled until the promotion exists; the comment is then read from the only promotion of
        // the build.
        await WaitForAsync(async () => (await new DB.Context().Builds_GetPromotionsAsync(build.BuildId)).Count > 0);
        Assert.Equal("ship it", Assert.Single(await new DB.Context().Builds_GetPromotionsAsync(build.BuildId)).Comments_Text);
    }

    [Fact]
    public async Task AScheduledDeploymentWaitsForItsTimeAndOneCancelledBeforeNeverRuns()
    {
        // Both deployments are scheduled three seconds ahead; the later check allows a second of
        // slack on the start date.
        var at = DateTime.UtcNow.AddSeconds(3);
        // Only the first build's stage has a target (deploysTarget: true); the second call reuses
        // the pipeline already stored.
        var scheduled = await new DB.Context().Builds_CreateStageExecutionAsync(await this.PromoteNewBuildAsync(deploysTarget: true), null, at, "alice");
        var cancelled = await new DB.Context().Builds_CreateStageExecutionAsync(await this.PromoteNewBuildAsync(), null, at, "alice");
        // Cancelled before its time comes, so the dispatcher should never start it.
        await new DB.Context().Executions_CancelExecutionAsync(cancelled);

        // Before the scheduled time, the scheduled execution must not be among those listed to
        // execute or cancel.
        Assert.DoesNotContain(await DB.Executions_GetExecutionsToExecuteOrCancelAsync(null), e => e.Execution_Id == scheduled);
        // Waits past the scheduled time before waking the dispatcher.
        await Task.Delay(TimeSpan.FromSeconds(3));
        var started = await this.DispatchAsync(scheduled);

        Assert.Equal("S", started.ExecutionStatus_Code);
        // The start date has to be no earlier than the scheduled time, less one second of
        // tolerance.
        Assert.True(started.Start_Date >= at.AddSeconds(-1));
        // The cancelled execution must end with run state "C" and status "E", and the next line
        // checks that it wrote no log.
        Assert.Equal(("C", "E"), (DB.Executions_GetExecution(cancelled).ExecutionRunState_Code, DB.Executions_GetExecution(cancelled).ExecutionStatus_Code));
        Assert.Empty(await DB.Executions_GetLogEntriesAsync(cancelled, null, null, true));
    }

    [Fact]
    public async Task BuildCompletionRunsTheListenersOfARejectedBuild()
    {
        var pipeline = new Pipeline { Stages = { new PipelineStage { Name = "Integration" } } };
        // Two listeners on rejection and one on completion; after a rejection only the rejection
        // listeners should act.
        pipeline.EventListeners.Add(new SetVariableEventListener { Event = PipelineEvent.PipelineRejected, Name = "Done", Value = "yes" });
        pipeline.EventListeners.Add(new OsExecEventListener { Event = PipelineEvent.PipelineRejected, OtterScript = "Log-Information \"on reject\";" });
        pipeline.EventListeners.Add(new OsExecEventListener { Event = PipelineEvent.PipelineComplete, OtterScript = "Log-Information \"on complete\";" });
        RaftItems.WriteItem(RaftItemType.Pipeline, 1, "Main", pipeline.ToJson());
        DB.Releases_CreateOrUpdateRelease(1, "1.0", "Main", null);
        var build = await BuildModel.CreateBuildAsync(1, "1.0", null, "Main", new Dictionary<string, string>(), null);

        await BuildModel.RejectAsync(build.Build, "bad");
        // The rejection is expected to create exactly one build completion execution, which the
        // test then dispatches.
        var executionId = Assert.Single(DB.Builds_GetBuildCompletionExecutions(buildId: build.BuildId)).Execution_Id;
        await this.DispatchAsync(executionId);

        var log = await this.GetLogTextAsync(executionId);
        Assert.Contains("on reject", log);
        Assert.DoesNotContain("on complete", log);
        // Exactly one release variable, the one the SetVariable listener wrote, with value "yes".
        var variable = Assert.Single(DB.Variables_GetReleaseVariables(DB.Builds_GetBuildById(build.BuildId).Release_Id));
        Assert.Equal(("Done", "yes"), (variable.Variable_Name, Encoding.UTF8.GetString(variable.Variable_Value)));
    }

    [Fact]
    public async Task AStageDeploymentRunsTheReleaseListenersOfItsStage()
    {
        var pipeline = new Pipeline { Stages = { new PipelineStage { Name = "Integration" }, new PipelineStage { Name = "Production" } } };
        // The release listener fires on a successful deploy to "Integration" only; the test then
        // waits for release "1.1" to follow "1.0".
        pipeline.EventListeners.Add(new CreateReleaseEventListener { Event = PipelineEvent.StageDeploySuccess, PipelineStageNames = ["Integration"] });
        RaftItems.WriteItem(RaftItemType.Pipeline, 1, "Main", pipeline.ToJson());
        DB.Releases_CreateOrUpdateRelease(1, "1.0", "Main", null);
        var build = await BuildModel.CreateBuildAsync(1, "1.0", null, "Main", new Dictionary<string, string>(), null);

        await this.DispatchAsync(await build.DeployBuildAsync(await build.PromoteBuildAsync("Integration")));

        // Polled, because the release may be created only after the stage execution reaches run
        // state "C".
        await WaitForAsync(() => Task.FromResult(DB.Releases_GetReleaseSlim(1, "1.1") != null));
    }

    [Fact]
    public async Task BuildCreatesItsArtifactAndTheStageDeploysItWithTheContextFunctionsLogged()
    {
        // Creates "out/lib" and takes its parent, so source is the "out" folder with a "lib"
        // subfolder.
        var source = Directory.CreateDirectory(Path.Combine(this.db.DataDirectory, "out", "lib")).Parent.FullName;
        File.WriteAllText(Path.Combine(source, "index.html"), "home");
        File.WriteAllText(Path.Combine(source, "lib", "app.dll"), "code");
        File.WriteAllText(Path.Combine(source, "lib", "app.pdb"), "symbols");
        BuildMasterConfig.Artifacts.BasePath = Path.Combine(this.db.DataDirectory, "artifacts");
        DB.Releases_CreateOrUpdateRelease(1, "1.2", "Main", null);
        // The "**.pdb" exclusion should keep app.pdb out of the artifact, which the deploy
        // assertions below check.
        var buildExecutionId = await this.CreateBuildExecutionAsync($"Create-Artifact(Name: Web, From: \"{source}\", Exclude: \"**.pdb\");", "1.2");
        Assert.Equal("S", (await this.DispatchAsync(buildExecutionId)).ExecutionStatus_Code);
        // The build created by CreateBuildExecutionAsync for release 1.2 is the only one, and the
        // artifact must belong to it.
        var build = Assert.Single(DB.Builds_GetBuilds(1, "1.2"));
        Assert.Contains(DB.Artifacts_GetArtifacts(1), a => a.Artifact_Name == "Web" && a.Build_Id == build.Build_Id);

        var site = Path.Combine(this.db.DataDirectory, "site");
        // The deploy script copies the artifact and logs three context values, checked against
        // release 1.2, the build number and the stage.
        var log = await this.DeployAsync(build.Build_Id, $"Deploy-Artifact(Name: Web, To: \"{site}\");\nLog-Information \"release $ReleaseNumber build $BuildNumber stage $PipelineStageName\";");

        Assert.Equal("code", File.ReadAllText(Path.Combine(site, "lib", "app.dll")));
        Assert.False(File.Exists(Path.Combine(site, "lib", "app.pdb")));
        Assert.Contains($"release 1.2 build {build.Build_Number} stage Integration", log);
    }

    [Fact]
    public async Task ConfigurationFileDeploysWithTheEnvironmentsNameInIt()
    {
        // The .Value unwraps the id returned for the new configuration file.
        int fileId = (await DB.ConfigurationFiles_CreateConfigurationFileAsync(1, "app.config")).Value;
        // The instance is named after the stage; $EnvironmentName in its contents is expected to
        // be replaced when it is deployed.
        await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(fileId, "Integration", null, fileContents: "environment=$EnvironmentName");
        var build = await BuildModel.CreateBuildAsync(1, null, null, "Main", new Dictionary<string, string>(), null);
        var folder = Path.Combine(this.db.DataDirectory, "config");

        // The instance is picked through $PipelineStageName, which resolves to "Integration" here;
        // the trailing slash marks To as a folder.
        await this.DeployAsync(build.BuildId, $"Deploy-ConfigFile(ConfigFileName: app.config, Instance: $PipelineStageName, To: \"{folder}/\");");

        Assert.Equal("environment=Integration", File.ReadAllText(Path.Combine(folder, "app.config")));
    }

    [Fact]
    public async Task TheDeployWindowsServiceTemplatesScriptRunsThroughItsStandIns()
    {
        // A one-file artifact is built first, so the generated deploy script has something to
        // deploy.
        var source = Directory.CreateDirectory(Path.Combine(this.db.DataDirectory, "service-out")).FullName;
        File.WriteAllText(Path.Combine(source, "ledger.dll"), "service");
        BuildMasterConfig.Artifacts.BasePath = Path.Combine(this.db.DataDirectory, "artifacts");
        Assert.Equal("S", (await this.DispatchAsync(await this.CreateBuildExecutionAsync($"Create-Artifact(From: \"{source}\");"))).ExecutionStatus_Code);
        var site = Path.Combine(this.db.DataDirectory, "service");
        var editor = new DeployServiceEditor();
        // The editor's text inputs are private instance fields, so they are set through reflection
        // by field name before the statements are generated.
        foreach (var (field, value) in new[] { ("txtServiceName", "Ledger"), ("txtServicePath", site) })
            ((AhTextInput)typeof(DeployServiceEditor).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(editor)).Value = value;
        var script = new StringWriter();
        // Each generated statement writes itself into the same StringWriter, so the deploy script
        // is the editor's full output in order.
        foreach (var statement in editor.GetStatements())
            statement.Write(new ScriptWriter(script));

        // The single build of application 1 is the one created above by the artifact build.
        var log = await this.DeployAsync(Assert.Single(DB.Builds_GetBuilds(1)).Build_Id, script.ToString());

        Assert.Equal("service", File.ReadAllText(Path.Combine(site, "ledger.dll")));
        // The stop and start lines are matched as the log records them, with the service name
        // filled in.
        Assert.Contains("Windows::Stop-Service (Name: Ledger)", log);
        Assert.Contains("Windows::Start-Service (Name: Ledger)", log);
    }

    [Fact]
    public async Task TheMailOfASendEmailListenerLandsInTheSmtpStandIn()
    {
        var mail = Path.Combine(this.db.DataDirectory, "mail");
        // Port 0 makes the OS pick a free loopback port; the listener is stopped right away and
        // only the number is kept.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var stop = new CancellationTokenSource();
        // The mail server is started without awaiting it; disposing the token source at the end of
        // the test cancels it through the token.
        _ = SmtpServerStandIn.MailFolderServer.Create(mail, port).StartAsync(stop.Token);
        (BuildMasterConfig.Smtp.Host, BuildMasterConfig.Smtp.Port, BuildMasterConfig.Smtp.FromAddress) = ("127.0.0.1", port, "buildmaster@example.org");
        var pipeline = new Pipeline { Stages = { new PipelineStage { Name = "Integration" } } };
        // The listener fires on pipeline completion, and $ReleaseNumber in the subject should
        // become "2.5".
        pipeline.EventListeners.Add(new SendEmailEventListener { Event = PipelineEvent.PipelineComplete, To = "team@example.org", Subject = "Release $ReleaseNumber", Body = "It is done." });
        RaftItems.WriteItem(RaftItemType.Pipeline, 1, "Main", pipeline.ToJson());
        DB.Releases_CreateOrUpdateRelease(1, "2.5", "Main", null);
        var build = await BuildModel.CreateBuildAsync(1, "2.5", null, "Main", new Dictionary<string, string>(), null);

        // A build completion execution is inserted by hand with the doubled-brace {0} placeholder,
        // which CreateExecutionAsync fills with the execution's id.
        await this.DispatchAsync(await this.CreateExecutionAsync("P", $"INSERT INTO \"BuildCompletionExecutions\" VALUES ({{0}}, {build.BuildId}, 'Deployed')"));

        // Polled, because the mail may arrive after the execution has finished; the folder may not
        // exist until the first message is written.
        await WaitForAsync(() => Task.FromResult(Directory.Exists(mail) && Directory.GetFiles(mail, "*.eml").Length > 0));
        var message = File.ReadAllText(Assert.Single(Directory.GetFiles(mail, "*.eml")));
        Assert.Contains("To: team@example.org", message);
        Assert.Contains("Subject: Release 2.5", message);
        Assert.Contains("It is done.", message);
    }

    [Fact]
    public async Task AnOperationThatNoExtensionHasFailsWithTheEnginesMessage()
    {
        // "Sleep 0" is a valid step before the unknown operation; the test then checks that only
        // the unknown one is named in the error.
        var execution = await this.DispatchAsync(await this.CreateBuildExecutionAsync("Sleep 0;\nFrobnicate-Widget (Name: x);"));

        var log = await this.GetLogTextAsync(execution.Execution_Id);
        Assert.NotEqual("S", execution.ExecutionStatus_Code);
        Assert.DoesNotContain("\"Sleep\"", log);
        Assert.Contains("Unable to resolve operation \"Frobnicate-Widget\". A BuildMaster extension may be missing.", log);
    }

    [Fact]
    public async Task BuildTriggerRunsItsScript()
    {
        RaftItems.WriteItem(RaftItemType.OtterScript, 1, "Trigger", "Log-Information \"triggered\";");
        // The trigger execution is created for the "Trigger" script stored just above; .Value
        // unwraps its id.
        var executionId = (await new DB.Context().Executions_CreateBuildTriggerExecutionAsync("Trigger", 1, null, false)).Value;

        Assert.Equal("S", (await this.DispatchAsync(executionId)).ExecutionStatus_Code);
        Assert.Contains("triggered", await this.GetLogTextAsync(executionId));
    }

    [Fact]
    public async Task EventListenerRunsItsPlanForTheOccurrence()
    {
        // Column and table names keep the schema's own spelling; RETURNING hands back the
        // occurrence id for the next insert.
        var occurrenceId = await this.db.ScalarAsync("INSERT INTO \"EventOccurences\" (\"Event_Code\", \"Occurence_Date\", \"Application_Id\") VALUES ('DEPLOY', now(), 1) RETURNING \"EventOccurence_Id\"");
        // convert_to stores the script as UTF8 bytes in the listener row.
        var executionId = await this.CreateExecutionAsync("E", $"INSERT INTO \"EventListenerExecutions\" VALUES ({{0}}, NULL, {occurrenceId}, convert_to('Log-Information \"heard\";', 'UTF8'))");

        Assert.Equal("S", (await this.DispatchAsync(executionId)).ExecutionStatus_Code);
        Assert.Contains("heard", await this.GetLogTextAsync(executionId));
    }

    [Fact]
    public async Task ManualExecutionRunsItsGeneralExecution()
    {
        var json = new StringWriter();
        // The infrastructure is exported before "Other" exists, so the exported JSON does not
        // contain it.
        new AllInfrastructureJsonModel(DB.Infrastructure_GetInfrastructure()).Write(json, false);
        DB.Environments_CreateOrUpdateEnvironment("Other", null, null, null, null);
        // With Mirror set, importing the older export is expected to remove "Other", which the
        // assert checks.
        var import = new ImportInfrastructureExecution { InfrastructureJson = Encoding.UTF8.GetBytes(json.ToString()), Mirror = true };
        var executionId = DB.Executions_CreateManualExecution("Import Infrastructure", import.SerializeToPersistedObjectXml()).Value;

        await this.DispatchAsync(executionId);

        Assert.DoesNotContain(DB.Infrastructure_GetInfrastructure().Environments_Extended, e => e.Environment_Name == "Other");
    }

    [Fact]
    public async Task RetentionPolicySimulationPurgesNothing()
    {
        // RETURNING gives the new policy's id, which is later cast to int.
        var policyId = await this.db.ScalarAsync("INSERT INTO \"RetentionPolicies\" (\"RetentionPolicy_Name\", \"PurgeType_Code\", \"Retention_Size\", \"CreatedOn_Date\") VALUES ('B', 'B', 0, now()) RETURNING \"RetentionPolicy_Id\"");
        var build = await BuildModel.CreateBuildAsync(1, null, null, "Main", new Dictionary<string, string>(), null);
        // The build is rejected so the policy has a build that it could purge.
        await new DB.Context().Builds_RejectBuildAsync(build.BuildId, "alice", null);
        var executionId = (await DB.Executions_CreateRetentionPolicyExecutionAsync((int)policyId, true, false)).Value;

        await this.DispatchAsync(executionId);

        Assert.Contains("simulated purge", await this.GetLogTextAsync(executionId));
        // The simulated run logs a purge, yet the only build must still exist.
        Assert.Single(DB.Builds_GetBuilds(1));
    }

    [Fact]
    public async Task WebApplicationRunsTheDispatcherOverTheMessengerAndGetsTheExecutionStatus()
    {
        // a cluster node: the web application reaches the service over TCP; the node is registered in this
        // test's database (as the heartbeat does) before any runner looks for it, not taken from another test's
        var nodeId = (await ClusterNodeConfiguration.GetOrUpdateServiceId(updateHeartbeat: true)).Value;
        BuildMasterConfig.Service.HighAvailabilityMode = true;
        // a port that is free now: a random one in the ephemeral range may be some connection's local port
        var probe = new TcpListener(IPAddress.Any, 0);
        probe.Start();
        BuildMasterConfig.Service.MessengerEndpoint = "tcp://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // Started again so the messenger listens on the TCP endpoint just configured.
        await BuildMasterServiceMessengerServer.InitializeAndStartServiceMessengerAsync(this.runners);
        // This node claims the primary role, so the runners look for it and find it.
        await DB.ClusterNodes_ClaimPrimaryAsync(nodeId);
        // The cast assumes the configured messenger is the aggregate client; UpdateAsync refreshes
        // it after the endpoint change.
        await ((AggregateServiceMessengerClient)BuildMasterServiceMessenger.Messenger).UpdateAsync(true);

        var executionId = await this.CreateBuildExecutionAsync(LongScript);
        BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher");
        await WaitForAsync(async () => (await this.GetLogTextAsync(executionId)).Contains("waiting"));

        // Asked of the node by id over the messenger while LongScript is still looping, so a
        // current operation should be reported.
        var status = await BuildMasterServiceMessenger.GetExecutionStatusAsync(executionId, nodeId);
        Assert.NotNull(status.CurrentOperation);
        Assert.Equal(ExtendedServiceStatus.Running, (await BuildMasterServiceMessenger.GetStatusAsync()).Status);

        // Cancels and wakes the dispatcher again, then waits for run state "C" so the long script
        // does not outlive the test.
        await new DB.Context().Executions_CancelExecutionAsync(executionId);
        BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher");
        await WaitForAsync(() => Task.FromResult(DB.Executions_GetExecution(executionId).ExecutionRunState_Code == "C"));
    }

    [Fact]
    public async Task ChangeScriptsRunOnTheExtensionsPostgreSqlConnectionAndABrokenOneFailsWithTheDatabasesError()
    {
        // a throwaway database of its own for the scripts (not made current, as InitializeAsync would make it)
        var target = new TestDatabase();
        await this.db.ExecuteAsync($"CREATE DATABASE \"{target.Name}\"");
        try
        {
            // The built-in path is the Extensions folder next to the test binaries, where the
            // PostgreSQL connection component has to be found.
            ExtensionsManager.SetEnvironmentConfiguration(Path.Combine(this.db.DataDirectory, "Extensions"), Path.Combine(this.db.DataDirectory, "Cache"), Path.Combine(AppContext.BaseDirectory, "Extensions"));
            // Waits until extensions are loaded, so the component lookup below can find the
            // connection type.
            await ExtensionsManager.WaitForInitializationAsync();
            // Single throws unless exactly one component is named "PostgreSQL"; its type is
            // instantiated and pointed at the throwaway database.
            var connection = (DatabaseConnection)Activator.CreateInstance(ExtensionsManager.GetComponentsByBaseClass<DatabaseConnection>().Single(c => c.Name == "PostgreSQL").ComponentType);
            connection.ConnectionString = target.ConnectionString;
            int connectionId = DB.DatabaseConnections_CreateOrUpdateConnection("Main", null, connection.SerializeToPersistedObjectXml(), this.serverId, 1, null, false, null).Value;
            // The script names sort as "1 widgets", "2 gadgets", "3 broken", so ids[0..2] below
            // follow that order.
            DB.DatabaseChangeScripts_CreateOrUpdateChangeScript(1, "", "1 widgets", "CREATE TABLE \"Widgets\" (\"Id\" INT)", true, null, null);
            DB.DatabaseChangeScripts_CreateOrUpdateChangeScript(1, "", "2 gadgets", "CREATE TABLE \"Gadgets\" (\"Id\" INT)", true, null, null);
            DB.DatabaseChangeScripts_CreateOrUpdateChangeScript(1, "", "3 broken", "CREATE TABLE", true, null, null);
            var ids = DB.DatabaseChangeScripts_GetChangeScripts(1).OrderBy(s => s.Script_Name).Select(s => s.Script_Id).ToList();

            // The two good scripts run together in one execution, given as comma-separated ids;
            // the broken one runs alone next.
            var run = await this.DispatchAsync(DB.DatabaseChangeScripts_CreateExecution(connectionId, $"{ids[0]},{ids[1]}").Value);
            int brokenId = DB.DatabaseChangeScripts_CreateExecution(connectionId, $"{ids[2]}").Value;
            var broken = await this.DispatchAsync(brokenId);

            Assert.Equal(("S", "E"), (run.ExecutionStatus_Code, broken.ExecutionStatus_Code));
            // The join only succeeds if both tables exist; neither has rows, so the count is 0.
            Assert.Equal(0L, await target.ScalarAsync("SELECT COUNT(*) FROM \"Widgets\" JOIN \"Gadgets\" USING (\"Id\")"));
            // The database's __ChangeScripts table is expected to list only the two scripts that
            // ran, in name order.
            Assert.Equal("1 widgets,2 gadgets", await target.ScalarAsync("SELECT string_agg(\"Script_Name\", ',' ORDER BY \"Script_Name\") FROM \"__ChangeScripts\""));
            Assert.Contains("3 broken failed: 42601: syntax error at end of input", await this.GetLogTextAsync(brokenId));
        }
        finally
        {
            // FORCE drops the database even if a connection to it is still open; the finally
            // clause makes this run whether or not an assert failed.
            await this.db.ExecuteAsync($"DROP DATABASE \"{target.Name}\" WITH (FORCE)");
        }
    }

    private static string LongScript
    {
        get
        {
            // Two nested loops over 1..3000 run 9,000,000 assignments, so the script is still
            // running when the tests cancel it.
            var items = string.Join(",", Enumerable.Range(1, 3000));
            // The doubled braces produce the script's literal braces; "not reached" is logged only
            // after both loops finish.
            return $"Log-Information \"waiting\";\nforeach $a in @({items}) {{ foreach $b in @({items}) {{ set $x = $b; }} }}\nLog-Information \"not reached\";";
        }
    }

    /// <summary>Wakes the dispatcher, as the web application does, and waits until it has run the execution to its end.</summary>
    private async Task<Privobex.BuildMaster.Data.Tables.Executions_Extended> DispatchAsync(int executionId)
    {
        // Wakes the runner by its name; if the execution is already running, the call only makes
        // the dispatcher look again.
        BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher");
        // Polled every 200 ms for up to 60 seconds until the run-state code reads "C"; the
        // execution is then read again for its final fields.
        await WaitForAsync(() => Task.FromResult(DB.Executions_GetExecution(executionId).ExecutionRunState_Code == "C"));
        return DB.Executions_GetExecution(executionId);
    }

    /// <summary>A pending execution of the mode, with its row made by <paramref name="insertRow"/> ({0} is the execution's id).</summary>
    private async Task<int> CreateExecutionAsync(string mode, string insertRow)
    {
        // The database function creates the execution row for the mode and application 1 and
        // returns its id, cast to int.
        var executionId = (int)await this.db.ScalarAsync($"SELECT \"__Executions_Create\"('{mode}', 1, 'N', NULL)");
        // string.Format replaces {0} with the id, so any other brace in insertRow must be doubled,
        // as the interpolated callers do.
        await this.db.ExecuteAsync(string.Format(insertRow, executionId));
        return executionId;
    }

    /// <summary>A new build promoted to the pipeline's stage, whose one target (with <paramref name="deploysTarget"/>) runs the Build script on the local server.</summary>
    private async Task<int> PromoteNewBuildAsync(bool deploysTarget = false)
    {
        // When false, the pipeline and Build script already stored are kept, and the promotion
        // uses those.
        if (deploysTarget)
        {
            var target = new PipelineStageTarget { ScriptId = "Build", EnvironmentName = "Integration", DefaultServerContext = DefaultTargetServerContext.SpecificServersByName, ServerNames = ["localhost"] };
            RaftItems.WriteItem(RaftItemType.Pipeline, 1, "Main", new Pipeline { Stages = { new PipelineStage { Name = "Integration", Targets = { target } } } }.ToJson());
            RaftItems.WriteItem(RaftItemType.OtterScript, 1, "Build", "Log-Information \"deployed\";");
        }

        var build = await BuildModel.CreateBuildAsync(1, null, null, "Main", new Dictionary<string, string>(), null);
        // Returns the promotion id, which callers turn into a stage or target execution.
        return await new DB.Context().Builds_PromoteBuildAsync(build.BuildId, "Integration", "alice", false, null);
    }

    private async Task<int> CreateBuildExecutionAsync(string script, string releaseNumber = null)
    {
        // The stored "Build" script is overwritten on each call, so the most recent script is the
        // one that runs.
        RaftItems.WriteItem(RaftItemType.OtterScript, 1, "Build", script);
        var build = await BuildModel.CreateBuildAsync(1, releaseNumber, null, "Main", new Dictionary<string, string>(), null);
        // The build execution is bound to serverId, which a test may have replaced before calling.
        return await new DB.Context().Builds_CreateBuildExecutionAsync(build.BuildId, "Build", this.serverId, "alice");
    }

    /// <summary>Deploys the build to the pipeline's stage, whose one target runs <paramref name="script"/> on the local server; the target's log.</summary>
    private async Task<string> DeployAsync(int buildId, string script)
    {
        // A separate "Deploy" script, so the stored "Build" script is left as it is.
        var target = new PipelineStageTarget { ScriptId = "Deploy", EnvironmentName = "Integration", DefaultServerContext = DefaultTargetServerContext.SpecificServersByName, ServerNames = ["localhost"] };
        RaftItems.WriteItem(RaftItemType.Pipeline, 1, "Main", new Pipeline { Stages = { new PipelineStage { Name = "Integration", Targets = { target } } } }.ToJson());
        RaftItems.WriteItem(RaftItemType.OtterScript, 1, "Deploy", script);
        var promotionId = await new DB.Context().Builds_PromoteBuildAsync(buildId, "Integration", "alice", false, null);
        var executionId = await new DB.Context().Builds_CreateStageExecutionAsync(promotionId, null, null, "alice");

        await this.DispatchAsync(executionId);
        // The stage execution creates one target execution, found through its link to the stage
        // execution; its log is what callers assert on.
        var targetExecutionId = (int)await this.db.ScalarAsync($"SELECT \"Execution_Id\" FROM \"PipelineStageTargetExecutions\" WHERE \"PipelineStageDeploymentExecution_Id\" = {executionId}");
        var log = await this.GetLogTextAsync(targetExecutionId);
        // The log is passed as the failure message, so a failed deploy shows what the script
        // wrote.
        Assert.True(DB.Executions_GetExecution(targetExecutionId).ExecutionStatus_Code == "S", log);
        return log;
    }

    private async Task<string> GetLogTextAsync(int executionId)
    {
        var entries = await DB.Executions_GetLogEntriesAsync(executionId, null, null, true);
        // Entries with no text are taken as empty, and the entries are joined with newlines.
        return string.Join("\n", entries.Select(e => Encoding.UTF8.GetString(e.LogEntry_Text ?? [])));
    }

    private static async Task WaitForAsync(Func<Task<bool>> condition)
    {
        // The delay is the loop's step, so it runs only after a failed check; the deadline is 60
        // seconds from the first call.
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until; await Task.Delay(200))
        {
            if (await condition())
                return;
        }

        // Reached only if the condition stayed false until the deadline.
        Assert.Fail("Timed out.");
    }

    /// <summary>
    /// A primary constructor that passes the given runners straight to the base manager.
    /// </summary>
    private sealed class Runners(params TaskRunner[] runners) : TaskRunnerManager(runners);
}

/// <summary>The operation of the extension package that a test installs.</summary>
[Privobex.Extensibility.ScriptAlias("Packaged-Hello")]
[Privobex.Extensibility.ScriptNamespace("PackagedOps")]
public sealed class PackagedHello : Privobex.Extensibility.Operations.Operation, Privobex.Extensibility.Operations.IExecutingOperation
{
    /// <summary>
    /// Logs the line that the extension test looks for and returns a completed task, so the
    /// operation finishes at once.
    /// </summary>
    public Task ExecuteAsync(Privobex.Extensibility.Operations.IOperationExecutionContext context)
    {
        this.LogInformation("hello from the package");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reports no progress.
    /// </summary>
    public Privobex.Extensibility.Operations.ExecutingOperationProgress GetProgress() => null;
}
