/*
 * Runs the service's scheduler task runners inside a real task runner manager against a freshly
 * migrated test database, then checks the rows and side effects each run leaves. Most tests write
 * a one-stage pipeline, start a Service that holds the runner under test beside the recording
 * Dispatcher, ask for one run with RunAsync and poll with Until for effects that land on other
 * threads. Small Git and SMTP servers on the loopback interface give the resource monitor and the
 * e-mail listener real endpoints. InitializeAsync seeds application 1 and release 1.0 before any
 * test runs, and DisposeAsync stops the service before it drops the database and the temporary
 * folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BuildMaster.Core.Tests;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.BuildMaster.ClusterManagement;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Extensions.Git;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.Tests.Schedulers;

/// <summary>The service's schedulers, each run by a task runner manager against a test database, as the service runs them.</summary>
[Collection("Database")]
public sealed class SchedulerRunnerTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own database;
    /// the "Database" collection keeps these tests from running in parallel with the other tests in
    /// that collection.
    /// </summary>
    private readonly TestDatabase db = new();
    /// <summary>
    /// A unique folder per test, used as the extensions path and as the root for the Git
    /// repositories; DisposeAsync deletes it recursively.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "bmsched-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Kept in a field so assertions can read Runs; StartAsync places it beside the runner under
    /// test in place of the real execution dispatcher.
    /// </summary>
    private readonly Dispatcher dispatcher = new();
    /// <summary>
    /// Set by StartAsync or directly by the listener tests, and null until then, which is why
    /// DisposeAsync disposes it with ?.
    /// </summary>
    private Service service;

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        // The schema has to exist before the seed inserts below and before any DB call in a test.
        await this.db.ApplyAllScriptsAsync();
        Directory.CreateDirectory(this.folder);
        // Points the extensions path at the still-empty folder, so no extension components load
        // unless LoadStandInExtensionAsync points it elsewhere.
        ExtensionsManager.SetEnvironmentConfiguration(this.folder, null, null);
        // These static caches are cleared so this test reads applications, rafts and pipelines
        // from its own new database.
        ApplicationCache.Invalidate();
        RaftId.InvalidateCache();
        PipelineCache.InvalidateAll();
        // Application 1 named App and its release 1.0 on pipeline Rel are the targets of every
        // WritePipeline and CreateBuildAsync(1, "1.0") call; the listener test expects "App 1.0"
        // in its expanded note.
        await this.db.ExecuteAsync(
            """
            INSERT INTO "Applications" ("Application_Id", "Application_Name") VALUES (1, 'App');
            INSERT INTO "Releases" ("Application_Id", "Release_Number", "Release_Sequence", "Pipeline_Name") VALUES (1, '1.0', 1, 'Rel');
            """);
    }

    public async Task DisposeAsync()
    {
        // The service is disposed first, while the database it runs against still exists.
        this.service?.Dispose();
        await this.db.DisposeAsync();
        Directory.Delete(this.folder, true);
    }

    /// <summary>
    /// The approval gate holds the scheduled promotion back even after its time has passed; once
    /// the approval is added, one run promotes the build with the scheduled variables and clears
    /// the schedule.
    /// </summary>
    [Fact]
    public async Task AScheduledDeploymentWaitsForItsApprovalAndRunsOnceItsTimeHasPassed()
    {
        // One required user approval, so the runs before the approval below can only leave the
        // schedule waiting.
        WritePipeline(new PipelineStage { Name = "Integration", Gate = { UserApprovals = { new UserApproval { Name = "carol" } } } });
        var build = await BuildModel.CreateBuildAsync(1, "1.0", null, null, null, null);
        // Five minutes ahead, so the first run below finds nothing due.
        DB.Promotions_SchedulePromotion(build.BuildId, "Integration", DateTime.UtcNow.AddMinutes(5));
        var runner = await this.StartAsync(new ScheduledPromotionRunner());

        await this.RunAsync(runner);
        // Scheduling the same build and stage again moves the time into the past and adds
        // variables; the Single at 81 shows the schedule is replaced rather than duplicated.
        DB.Promotions_SchedulePromotion(build.BuildId, "Integration", DateTime.UtcNow.AddSeconds(-1), null, """<Variables><Variable Name="Env" Value="Prod" /></Variables>""");
        await this.RunAsync(runner);
        // The time has passed but the approval is missing, so no promotion exists and the schedule
        // stays.
        Assert.Empty(new BuildModel(build.BuildId).BuildPromotions);
        Assert.Single(await DB.Promotions_GetScheduledAsync(DateTime.UtcNow));

        DB.Promotions_AddApproval(build.BuildId, "Integration", 0, "MW", "carol", "Approval from carol", null);
        await this.RunAsync(runner);
        // With the approval in place, one run promotes the build, starts exactly one stage
        // execution, carries Env=Prod into the promotion and empties the schedule.
        var execution = Assert.Single(new BuildModel(build.BuildId).StageExecutions);
        Assert.Contains("Prod", Assert.Single(new BuildModel(build.BuildId).BuildPromotions).Variables_Xml);
        Assert.Empty(await DB.Promotions_GetScheduledAsync(DateTime.UtcNow));
        Assert.Equal(execution.Promotion_Id, Assert.Single(new BuildModel(build.BuildId).BuildPromotions).Promotion_Id);
        // The runner asks the dispatcher for a run without arguments, recorded as null.
        await Until(() => this.dispatcher.Runs.Contains(null));
    }

    [Fact]
    public async Task TheStageValidatorRecordsEachAutomaticRequirement()
    {
        // The user approval takes the first requirement id, so the two automatic requirements are
        // recorded as ids 1 and 2; in the test at 121, which has no user approval, they start at
        // 0.
        WritePipeline(new PipelineStage { Name = "Integration", Gate = { UserApprovals = { new UserApproval { Name = "carol" } }, AutomaticApprovals = { new Requirement { Pass = true }, new Requirement { Pass = false } } } });
        var build = await BuildModel.CreateBuildAsync(1, "1.0", null, null, null, null);
        var runner = await this.StartAsync(new PipelineStageValidatorRunner());

        // The build id is the run's argument, passed through to the validator.
        await this.RunAsync(runner, build.BuildId);
        // The rows appear asynchronously, so this polls until string_agg joins exactly two rows,
        // which is when the result holds one comma.
        var statuses = await Until(async () => await this.db.ScalarAsync(
            $"""SELECT string_agg("Requirement_Id" || ':' || "Met_Indicator" || ':' || "Status_Text", ',' ORDER BY "Requirement_Id") FROM "BuildPromotionRequirementStatuses" WHERE "Build_Id" = {build.BuildId}""") as string,
            s => s?.Count(c => c == ',') == 1);
        // Pass = true gives Met with text "passed" (Y); Pass = false gives Unsatisfied with text
        // "failed" (N).
        Assert.Equal("1:Y:passed,2:N:failed", statuses);
    }

    [Fact]
    public async Task TheStageValidatorRecordsARequirementThatThrowsAsAnUnmetError()
    {
        WritePipeline(new PipelineStage { Name = "Integration", Gate = { AutomaticApprovals = { new Requirement { Throws = true } } } });
        var build = await BuildModel.CreateBuildAsync(1, "1.0", null, null, null, null);
        var runner = await this.StartAsync(new PipelineStageValidatorRunner());

        await this.RunAsync(runner, build.BuildId);
        // A requirement that throws is stored as not met and in error, with the exception's
        // message as its status text.
        Assert.Equal("N:Y:unreachable", await Until(async () => await this.db.ScalarAsync(
            $"""SELECT "Met_Indicator" || ':' || "Error_Indicator" || ':' || "Status_Text" FROM "BuildPromotionRequirementStatuses" WHERE "Build_Id" = {build.BuildId}""") as string, s => s != null));
    }

    [Fact]
    public async Task TheStageValidatorRecordsARequirementReportedNotMetOrInErrorAsUnmet()
    {
        // When State is set, it decides the outcome in place of Pass: NotMet is stored as unmet
        // without error, and Error as unmet with the error flag.
        WritePipeline(new PipelineStage { Name = "Integration", Gate = { AutomaticApprovals = { new Requirement { State = PromotionRequirementState.NotMet }, new Requirement { State = PromotionRequirementState.Error } } } });
        var build = await BuildModel.CreateBuildAsync(1, "1.0", null, null, null, null);
        var runner = await this.StartAsync(new PipelineStageValidatorRunner());

        await this.RunAsync(runner, build.BuildId);
        // With no user approval the ids start at 0: NotMet gives 0:N:N and Error gives 1:N:Y.
        Assert.Equal("0:N:N,1:N:Y", await Until(async () => await this.db.ScalarAsync(
            $"""SELECT string_agg("Requirement_Id" || ':' || "Met_Indicator" || ':' || "Error_Indicator", ',' ORDER BY "Requirement_Id") FROM "BuildPromotionRequirementStatuses" WHERE "Build_Id" = {build.BuildId}""") as string, s => s?.Count(c => c == ',') == 1));
    }

    [Fact]
    public async Task ACommitToAWatchedRepositoryCreatesAndDeploysABuild()
    {
        WritePipeline(new PipelineStage { Name = "Integration" });
        using var git = new GitServer(this.folder);
        git.Commit("first");
        // The repository resource for application 1 points at the local Git server; both monitors
        // below watch it.
        int resourceId = DB.SecureResources_CreateOrUpdateSecureResource("repo", null, 1, "R", new GenericGitRepository { RepositoryUrl = git.Url }.SerializeToPersistedObjectXml()).Value;
        // This monitor builds with pipeline Rel outside any release, which is why one build at 153
        // has a null release number.
        await DB.ResourceMonitors_CreateOrUpdateResourceMonitorAsync(new GitRepositoryMonitor().SerializeToPersistedObjectXml(),
            new ResourceMonitorTrigger { TriggerAction = TriggerAction.DoBuildWithPipeline, PipelineFilter = "Rel" }.SerializeToPersistedObjectXml(), 1, resourceId, YNIndicator.No, null);
        // This monitor builds in a release whose number matches 2.*, creating one from the pattern
        // 2.* when none exists; the build lands in the new release 2.1.
        await DB.ResourceMonitors_CreateOrUpdateResourceMonitorAsync(new GitRepositoryMonitor().SerializeToPersistedObjectXml(), new ResourceMonitorTrigger
        {
            TriggerAction = TriggerAction.DoBuildInRelease, ReleaseMatching = ReleaseMatching.ByNumber, ReleaseMatchNumber = "2.*", NewReleaseNumberPattern = "2.*", NewReleasePipeline = "Rel"
        }.SerializeToPersistedObjectXml(), 1, resourceId, YNIndicator.No, null);
        var runner = await this.StartAsync(new ResourceMonitorRunner());

        // The first two runs see only the existing commit and start no build.
        await this.RunAsync(runner);
        Assert.Empty(DB.Builds_GetBuilds(1));
        await this.RunAsync(runner);
        Assert.Empty(DB.Builds_GetBuilds(1));

        // A new commit on main is the change that makes both monitors fire on the next run.
        var commit = git.Commit("second");
        await this.RunAsync(runner);
        // Sorting by release number puts the null release first, which matches the expected order.
        var builds = DB.Builds_GetBuilds(1).Select(b => new BuildModel(b)).OrderBy(b => b.Build.Release_Number).ToList();
        // The commit hash is stored as bytes, so it is turned into lowercase hex to compare with
        // the rev-parse output.
        Assert.Equal([(null, "Rel", "repo", "main", commit), ("2.1", "Rel", "repo", "main", commit)],
            builds.Select(b => (b.Build.Release_Number, b.Build.Pipeline_Name, b.Build.GitRepository_Name, b.Build.GitBranch_Name, Convert.ToHexStringLower(b.Build.GitCommit_Hash))));
        Assert.Equal(("repo", "main"), (DB.Releases_GetReleaseSlim(1, "2.1").GitRepository_Name, DB.Releases_GetReleaseSlim(1, "2.1").GitBranch_Name));
        // Each build's single stage execution must reach the dispatcher under its own execution
        // id.
        foreach (var build in builds)
            await Until(() => this.dispatcher.Runs.Contains(Assert.Single(build.StageExecutions).Execution_Id));
    }

    [Fact]
    public async Task AMonitorWhoseActionFailsRecordsTheErrorAndItsStatesAndTheNextMonitorStillRuns()
    {
        WritePipeline(new PipelineStage { Name = "Integration" });
        using var git = new GitServer(this.folder);
        git.Commit("first");
        int resourceId = DB.SecureResources_CreateOrUpdateSecureResource("repo", null, 1, "R", new GenericGitRepository { RepositoryUrl = git.Url }.SerializeToPersistedObjectXml()).Value;
        // The trigger names a server that does not exist, so this monitor's action fails when it
        // fires.
        int failingId = (await DB.ResourceMonitors_CreateOrUpdateResourceMonitorAsync(new GitRepositoryMonitor().SerializeToPersistedObjectXml(),
            new ResourceMonitorTrigger { TriggerAction = TriggerAction.DoBuildWithScript, ServerName = "gone", ScriptName = "build" }.SerializeToPersistedObjectXml(), 1, resourceId, YNIndicator.No, null)).Value;
        await DB.ResourceMonitors_CreateOrUpdateResourceMonitorAsync(new GitRepositoryMonitor().SerializeToPersistedObjectXml(),
            new ResourceMonitorTrigger { TriggerAction = TriggerAction.DoBuildWithPipeline, PipelineFilter = "Rel" }.SerializeToPersistedObjectXml(), 1, resourceId, YNIndicator.No, null);
        var runner = await this.StartAsync(new ResourceMonitorRunner());

        await this.RunAsync(runner);
        var commit = git.Commit("second");
        await this.RunAsync(runner);

        var failing = ResourceMonitorModel.Create(failingId);
        // The failure is stored on the monitor as its last error message, with the monitor's id in
        // it.
        Assert.Equal($"Unknown server name (gone) on monitor:{failingId}", failing.MonitorInfo.LastRunErrorMessage_Text);
        // The monitor's state for branch main still advances to the new commit even though its
        // action failed.
        Assert.Equal(commit, failing.States["main"].ToString());
        // The second monitor still ran after the first one failed and made its single build.
        Assert.Single(DB.Builds_GetBuilds(1));
    }

    [Fact]
    public async Task AScheduledJobRunsItsScriptWhenItsCronTimeComesAndRecordsTheRun()
    {
        // A scheduled job monitor has no resource (null) and runs the script named nightly when
        // its cron expression matches.
        int monitorId = (await DB.ResourceMonitors_CreateOrUpdateResourceMonitorAsync(new ScheduledJobMonitor { CronExpression = "0/2 * * * * ?" }.SerializeToPersistedObjectXml(),
            new ResourceMonitorTrigger { TriggerAction = TriggerAction.DoCustomScript, ScriptName = "nightly" }.SerializeToPersistedObjectXml(), 1, null, YNIndicator.No, null)).Value;
        var runner = await this.StartAsync(new ResourceMonitorRunner());

        // Noted before the run so the creation date of the execution can be bounded.
        var asked = DateTime.UtcNow;
        await this.RunAsync(runner);
        var executionId = await Until(async () => await this.db.ScalarAsync($"""SELECT MAX("Execution_Id") FROM "BuildTriggerExecutions" WHERE "ResourceMonitor_Id" = {monitorId} AND "Plan_Name" = 'nightly'""") as int?, id => id != null);
        // The window runs from one second before the request to four seconds after it, leaving
        // room for the wait until the next cron match.
        Assert.InRange((DateTime)await this.db.ScalarAsync($"""SELECT "CreatedOn_Date" FROM "Executions" WHERE "Execution_Id" = {executionId}"""), asked.AddSeconds(-1), asked.AddSeconds(4));
        await Until(() => this.dispatcher.Runs.Contains(executionId));
        // The monitor records its last run date once the job has run.
        await Until(() => DB.ResourceMonitors_GetResourceMonitors(1).ResourceMonitors_Extended.Single().LastRun_Date != null);
    }

    [Fact]
    public async Task AnEventRaisedByADeploymentRunsItsListenersWithTheirVariablesExpanded()
    {
        WritePipeline(new PipelineStage { Name = "Integration" });
        // An application-level variable that $Target in the note expands to; the value is stored
        // as UTF-8 bytes.
        DB.Variables_CreateOrUpdateVariable("Target", "S", Encoding.UTF8.GetBytes("prod"), Application_Id: 1);
        DB.EventListeners_CreateOrUpdateEventListener("Heard", new Listener { Note = "to $Target: $ApplicationName $ReleaseNumber build $BuildNumber" }.SerializeToPersistedObjectXml(), "alice", true, "DeploymentEnded", "", "", "", "|||", null);
        // This listener is restricted to the Production stage and the deployment goes to
        // Integration, so only the first listener is heard at 217.
        DB.EventListeners_CreateOrUpdateEventListener("Elsewhere", new Listener { Note = "other stage" }.SerializeToPersistedObjectXml(), "bob", true, "DeploymentEnded", "", "", "Production", "|||", null);
        var listeners = new EventListenerRunner();
        // The real execution dispatcher is used here instead of Dispatcher, so the deployment
        // actually runs and raises DeploymentEnded.
        this.service = new Service(new ExecutionDispatcherRunner(), listeners);
        await BuildMasterServiceMessengerServer.InitializeAndStartServiceMessengerAsync(this.service);
        this.service.Start();
        await this.RunAsync(listeners);
        // Heard is static and shared by every test, so entries from earlier runs are cleared
        // before the deployment.
        Listener.Heard.Clear();

        var build = await BuildModel.CreateBuildAsync(1, "1.0", null, null, null, null);
        var executionId = await build.DeployBuildAsync(await build.PromoteBuildAsync("Integration"));
        ExecutionDispatcherRunner.Run();
        await Until(() => !Listener.Heard.IsEmpty);
        // The execution ran to the C state before its event was handled.
        Assert.Equal("C", DB.Executions_GetExecution(executionId).ExecutionRunState_Code);
        // The note expands $Target to prod, $ApplicationName to App, $ReleaseNumber to 1.0 and
        // $BuildNumber to 1.
        Assert.Equal([("DeploymentEnded", "Integration", "to prod: App 1.0 build 1")], Listener.Heard);
        await this.RunAsync(listeners);
        // A second listener run does not deliver the same event again.
        Assert.Single(Listener.Heard);
    }

    [Fact]
    public async Task AStandInListenerRunsItsOtterScriptOnADeploymentAndAnotherMails()
    {
        await LoadStandInExtensionAsync();
        using var smtp = new SmtpServer();
        (BuildMasterConfig.Smtp.Host, BuildMasterConfig.Smtp.Port, BuildMasterConfig.Smtp.FromAddress) = ("127.0.0.1", smtp.Port, "buildmaster@example.org");
        WritePipeline(new PipelineStage { Name = "Integration" });
        DB.EventListeners_CreateOrUpdateEventListener("Script", StandIn<EventListenerBase>("ScriptEventListener", l => l.Script = new[] { "Set-BuildVariable(Name: Heard, Value: $PipelineStageName);" }).SerializeToPersistedObjectXml(), "alice", true, "DeploymentEnded", "", "", "", "|||", null);
        DB.EventListeners_CreateOrUpdateEventListener("Mail", StandIn<EventListenerBase>("EmailEventListener", l => { l.EmailAddresses = new[] { "ops@example.org" }; l.Subject = "Deployed to $PipelineStageName"; }).SerializeToPersistedObjectXml(), "alice", true, "DeploymentEnded", "", "", "", "|||", null);
        var listeners = new EventListenerRunner();
        this.service = new Service(new ExecutionDispatcherRunner(), listeners);
        await BuildMasterServiceMessengerServer.InitializeAndStartServiceMessengerAsync(this.service);
        this.service.Start();
        await this.RunAsync(listeners);

        var build = await BuildModel.CreateBuildAsync(1, "1.0", null, null, null, null);
        var executionId = await build.DeployBuildAsync(await build.PromoteBuildAsync("Integration"));
        ExecutionDispatcherRunner.Run();
        // The listeners run only after the deployment has completed, so its end event already
        // exists when they are asked.
        await Until(() => DB.Executions_GetExecution(executionId).ExecutionRunState_Code == "C");
        await this.RunAsync(listeners);
        ExecutionDispatcherRunner.Run();

        // The script listener's Set-BuildVariable shows up as a build variable whose UTF-8 value
        // is the stage name.
        await Until(() => DB.Variables_GetBuildVariables(build.BuildId).Any(v => v.Variable_Name == "Heard" && Encoding.UTF8.GetString(v.Variable_Value) == "Integration"));
        // The message text the SMTP server kept holds the expanded subject and the recipient
        // header.
        Assert.Contains("Subject: Deployed to Integration", Assert.Single(smtp.Messages));
        Assert.Contains("To: ops@example.org", Assert.Single(smtp.Messages));
    }

    [Fact]
    public async Task AStandInGateRequirementBlocksABuildUntilItHasTheArtifact()
    {
        await LoadStandInExtensionAsync();
        WritePipeline(new PipelineStage { Name = "Integration", Gate = { AutomaticApprovals = { StandIn<PromotionRequirement>("ArtifactRequirement", r => r.ArtifactName = "app.zip") } } });
        var build = await BuildModel.CreateBuildAsync(1, "1.0", null, null, null, null);
        var runner = await this.StartAsync(new PipelineStageValidatorRunner());
        var met = $"""SELECT "Met_Indicator" || ':' || "Status_Text" FROM "BuildPromotionRequirementStatuses" WHERE "Build_Id" = {build.BuildId}""";

        await this.RunAsync(runner, build.BuildId);
        // The first status says the artifact is missing and is stored as not met.
        Assert.Equal("N:Build 1 has no artifact app.zip yet.", await Until(async () => await this.db.ScalarAsync(met) as string, s => s != null));
        await DB.Artifacts_CreateOrUpdateArtifactAsync(build.BuildId, "app.zip", "app.zip", null);
        await this.RunAsync(runner, build.BuildId);
        // After the artifact is added, the next run reports the requirement met.
        await Until(async () => await this.db.ScalarAsync(met) as string, s => s == "Y:Build 1 has artifact app.zip.");
    }

    [Fact]
    public async Task AStandInDynamicListOffersTheBranchesOfTheApplicationsGitRepository()
    {
        await LoadStandInExtensionAsync();
        using var git = new GitServer(this.folder);
        git.Commit("first");
        DB.SecureResources_CreateOrUpdateSecureResource("repo", null, 1, "R", new GenericGitRepository { RepositoryUrl = git.Url }.SerializeToPersistedObjectXml());
        // The variable template type is found by its display name among the loaded extension
        // components and created with its parameterless constructor.
        var list = (DynamicListVariableType)Activator.CreateInstance(ExtensionsManager.GetComponentsByBaseClass<VariableTemplateType>().Single(c => c.Name == "Git Branches").ComponentType);

        // The local repository has only the main branch, so that is the whole list.
        Assert.Equal(["main"], await list.EnumerateListValuesAsync(new VariableTemplateContext(1)).ToListAsync());
    }

    /// <summary>Loads the stand-in extensions that the build lays out beside the tests.</summary>
    private async Task LoadStandInExtensionAsync()
    {
        // The third argument points at the Extensions folder in the test output directory; the
        // first keeps this test's own folder.
        ExtensionsManager.SetEnvironmentConfiguration(this.folder, null, Path.Combine(AppContext.BaseDirectory, "Extensions"));
        // Waiting here ensures that component lookups such as StandIn see the loaded types.
        await ExtensionsManager.WaitForInitializationAsync();
    }

    /// <summary>A component of the stand-in extensions by its type name, with its properties set.</summary>
    private static TBase StandIn<TBase>(string typeName, Action<dynamic> set)
    {
        // Single throws when no component or more than one has that type name; dynamic lets the
        // set callback assign properties that TBase does not declare.
        dynamic component = Activator.CreateInstance(ExtensionsManager.GetComponentsByBaseClass<TBase>().Single(c => c.ComponentType.Name == typeName).ComponentType);
        set(component);
        return (TBase)component;
    }

    /// <summary>
    /// Writes pipeline Rel of application 1 with a single stage, the pipeline the seeded release
    /// 1.0 uses.
    /// </summary>
    private static void WritePipeline(PipelineStage stage) => RaftItems.WriteItem(RaftItemType.Pipeline, 1, "Rel", new Pipeline { Stages = { stage } }.ToJson());

    /// <summary>
    /// Replaces this.service, so each test calls it once; DisposeAsync disposes only the last
    /// service.
    /// </summary>
    private async Task<TaskRunner> StartAsync(TaskRunner runner)
    {
        this.service = new Service(runner, this.dispatcher);
        await BuildMasterServiceMessengerServer.InitializeAndStartServiceMessengerAsync(this.service);
        this.service.Start();
        return runner;
    }

    /// <summary>Asks the runner to run now, as the service does, and waits until that run is over.</summary>
    private async Task RunAsync(TaskRunner runner, object arguments = null)
    {
        // Taken before the request, so a run that ended earlier cannot satisfy the wait below.
        var asked = DateTimeOffset.Now;
        await this.service.RunOnceAsync(runner.Name, arguments);
        // The run counts as over when its last run time is at or after the request and the runner
        // has a next run time again; Until throws after 30 seconds otherwise.
        await Until(() => runner.LastRunTime >= asked && runner.NextRunTime != null);
    }

    /// <summary>
    /// The predicate's own bool is the value that is polled and returned.
    /// </summary>
    private static Task Until(Func<bool> done) => Until(() => Task.FromResult(done()), d => d);

    /// <summary>
    /// Polls every 100 ms for up to 30 seconds, about 300 reads, and returns the first value that
    /// passes done; on timeout the exception shows the last value seen.
    /// </summary>
    private static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            var value = await read();
            // A read that passes exactly at the deadline still returns its value, because done is
            // checked again before the exception is thrown.
            if (done(value) || watch.Elapsed > TimeSpan.FromSeconds(30))
                return done(value) ? value : throw new TimeoutException("Gave up waiting; last seen: " + value);
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// A bare task runner manager over whichever runners a test passes in.
    /// </summary>
    private sealed class Service(params TaskRunner[] runners) : TaskRunnerManager(runners);

    /// <summary>Takes the execution dispatcher's place: notes what it is asked to run.</summary>
    [DisplayName("Execution Dispatcher")]
    private sealed class Dispatcher : TaskRunner
    {
        /// <summary>
        /// A concurrent bag, because runs are added on the manager's threads while the test thread
        /// reads it.
        /// </summary>
        public readonly ConcurrentBag<object> Runs = [];
        /// <summary>
        /// The one-hour interval and startup delay keep it off its own timer during a test, so what
        /// it records comes from requests.
        /// </summary>
        public override TimeSpan TimedInterval => TimeSpan.FromHours(1);
        public override TimeSpan StartupDelay => TimeSpan.FromHours(1);

        protected override Task RunAsync(object arguments, CancellationToken cancellationToken)
        {
            // Null for a run asked without arguments, otherwise the execution id the caller
            // passed.
            this.Runs.Add(arguments);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Three outcomes: Throws raises an exception with the message "unreachable"; otherwise State,
    /// when set, decides; otherwise Pass maps to Met or Unsatisfied. The status text follows Pass
    /// in both of the last two cases.
    /// </summary>
    public sealed class Requirement : PromotionRequirement
    {
        public bool Pass { get; set; }
        public bool Throws { get; set; }
        public PromotionRequirementState? State { get; set; }
        public override RichDescription GetDescription() => new("test requirement");
        public override Task<PromotionRequirementStatus> GetStatusAsync(PromotionContext context)
            => this.Throws ? throw new InvalidOperationException("unreachable") : Task.FromResult(new PromotionRequirementStatus(this.State ?? (this.Pass ? PromotionRequirementState.Met : PromotionRequirementState.Unsatisfied), new(this.Pass ? "passed" : "failed")));
    }

    public sealed class Listener : EventListenerBase
    {
        /// <summary>
        /// Static because the test hands the listener over only as serialized XML and never holds
        /// the instance that hears the event.
        /// </summary>
        public static readonly ConcurrentQueue<(string, string, string)> Heard = new();
        /// <summary>
        /// Marked persistent so the note survives SerializeToPersistedObjectXml into the stored
        /// listener.
        /// </summary>
        [Persistent]
        public string Note { get; set; }
        public override IEnumerable<string> GetEventTypes() => ["DeploymentEnded"];
        public override Task EventOccurredAsync(BuildMasterEvent e)
        {
            // Records the event code, the stage from the event's details and the note as it was
            // expanded.
            Heard.Enqueue((e.EventCode, e.GetDetail("PipelineStage_Name"), this.Note));
            return Task.CompletedTask;
        }
    }

    /// <summary>An SMTP server on a free port of 127.0.0.1 that accepts every mail and keeps its text.</summary>
    private sealed class SmtpServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port, which Port reads once the listener
        /// has started.
        /// </summary>
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        public readonly ConcurrentQueue<string> Messages = new();

        public SmtpServer()
        {
            this.listener.Start();
            // The accept loop runs in the background for the server's lifetime.
            _ = this.ServeAsync();
        }

        public int Port => ((IPEndPoint)this.listener.LocalEndpoint).Port;

        private async Task ServeAsync()
        {
            while (true)
            {
                TcpClient client;
                // Stop in Dispose makes the pending accept throw, and that ends the loop.
                try { client = await this.listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                // Clients are served one at a time, each until QUIT or until the connection
                // closes.
                using (client)
                {
                    var reader = new StreamReader(client.GetStream());
                    var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    await writer.WriteLineAsync("220 test");
                    StringBuilder data = null;
                    for (var line = await reader.ReadLineAsync(); line != null && !line.StartsWith("QUIT"); line = await reader.ReadLineAsync())
                    {
                        // DATA starts a message and gets 354; later lines are collected with no
                        // reply until the lone "."; that line stores the message and gets 250
                        // kept; every other command gets 250 OK.
                        if (data == null && line.StartsWith("DATA"))
                            (data, line) = (new StringBuilder(), "354 go on");
                        else if (data != null && line != ".")
                            (data, line) = (data.AppendLine(line), null);
                        else
                            (data, line) = (null, data == null ? "250 OK" : this.Keep(data));
                        if (line != null)
                            await writer.WriteLineAsync(line);
                    }
                    // Sent after QUIT, or when the client closes the connection, before the
                    // connection is disposed.
                    await writer.WriteLineAsync("221 bye");
                }
            }
        }

        private string Keep(StringBuilder data)
        {
            // The kept text starts with the header lines the client sent, such as Subject and To.
            this.Messages.Enqueue(data.ToString());
            return "250 kept";
        }

        public void Dispose() => this.listener.Stop();
    }

    /// <summary>A bare repository on disk, served over git's smart HTTP protocol on 127.0.0.1 (ref advertisement only).</summary>
    private sealed class GitServer : IDisposable
    {
        private readonly HttpListener listener = new();
        private readonly string bare, work;

        public GitServer(string folder)
        {
            // The bare repository is the one served; the work repository makes commits and pushes
            // them into it.
            this.bare = Path.Combine(folder, "repo.git");
            this.work = Path.Combine(folder, "work");
            Git(folder, "init", "--bare", "-b", "main", this.bare);
            Git(folder, "init", "-b", "main", this.work);
            // The port is picked first because an HttpListener prefix must name a concrete port.
            int port = FreePort();
            this.Url = $"http://127.0.0.1:{port}/repo.git";
            this.listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            this.listener.Start();
            _ = this.ServeAsync();
        }

        public string Url { get; }

        /// <summary>Commits a file in a clone and pushes it to the bare repository; gives the new commit's hash.</summary>
        public string Commit(string text)
        {
            // Each commit needs different text, because an unchanged file leaves nothing to commit
            // and Git then throws.
            File.WriteAllText(Path.Combine(this.work, "file.txt"), text);
            Git(this.work, "add", "file.txt");
            // The identity is passed with -c so the commit needs no user configuration on the
            // machine.
            Git(this.work, "-c", "user.name=t", "-c", "user.email=t@example", "commit", "-m", text);
            Git(this.work, "push", this.bare, "main");
            // Trimmed because rev-parse ends its output with a newline.
            return Git(this.work, "rev-parse", "HEAD").Trim();
        }

        private async Task ServeAsync()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose has closed the listener, and that ends the
                // loop.
                try { context = await this.listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Every request gets the ref advertisement whatever its path, with a service
                // header packet and a flush packet in front as the smart HTTP protocol expects;
                // this is enough for listing branches and their head commits.
                var refs = Encoding.UTF8.GetBytes("001e# service=git-upload-pack\n0000" + Git(this.bare, "upload-pack", "--stateless-rpc", "--advertise-refs", this.bare));
                context.Response.ContentType = "application/x-git-upload-pack-advertisement";
                await context.Response.OutputStream.WriteAsync(refs);
                // Closing the response sends it and ends the request.
                context.Response.Close();
            }
        }

        private static string Git(string directory, params string[] args)
        {
            // Both output streams are redirected so stdout becomes the return value and stderr
            // goes into the exception message.
            var info = new ProcessStartInfo("git") { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args)
                info.ArgumentList.Add(a);
            using var process = Process.Start(info);
            var output = process.StandardOutput.ReadToEnd();
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // A nonzero exit code throws with the command line and Git's error output.
            return process.ExitCode == 0 ? output : throw new InvalidOperationException("git " + string.Join(' ', args) + ": " + error);
        }

        private static int FreePort()
        {
            // Binding to port 0 and reading the chosen port gives a free one; the socket is
            // released on dispose so the HttpListener can take it.
            using var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            return ((IPEndPoint)socket.LocalEndpoint).Port;
        }

        public void Dispose() => this.listener.Close();
    }
}
