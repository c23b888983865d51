/*
 * Exercises the DB routines for executions, logs, locks, events, listeners, notifications, log
 * messages, retention policies, cluster nodes and temporary files. They run against a PostgreSQL
 * database built only from the shipped scripts numbered below 0200 or starting with 04. Each test
 * gets its own TestDatabase: InitializeAsync creates it, repacks those scripts into a zip in its
 * data directory and runs the updater on it. DisposeAsync disposes it afterwards. Tests call DB's
 * static routines or a DB.Context, and seed or read rows with raw SQL through the Scalar and
 * Execute helpers.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Xunit;

namespace BuildMaster.Core.Tests.Routines;

/// <summary>
/// The routines of executions, logs, locks, events, event listeners, notifications, retention
/// policies, cluster nodes and temporary files, on the schema and their own scripts (0400–0499).
/// </summary>
[Collection("Database")]
public sealed class ExecutionsTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        // The new zip goes into the test database's data directory, so it belongs to this test's
        // database alone.
        var zipPath = Path.Combine(this.db.DataDirectory, "executions.zip");
        using (var shipped = ZipFile.OpenRead(Path.Combine(AppContext.BaseDirectory, "SqlScriptsPostgres.zip")))
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            // Entry names are compared ordinally as strings. For example, 0150.sql sorts before
            // 0200 and is taken, and 0420.sql starts with 04 and is taken. 0200.sql sorts after
            // 0200 because it is longer with the same prefix, so it is left out, as is 0310.sql.
            foreach (var entry in shipped.Entries.Where(e => string.CompareOrdinal(e.FullName, "0200") < 0 || e.FullName.StartsWith("04", StringComparison.Ordinal)))
            {
                using var from = entry.Open();
                using var to = zip.CreateEntry(entry.FullName).Open();
                // Each entry is copied stream to stream under its original name, so the updater
                // sees the same names and order as in the shipped archive.
                from.CopyTo(to);
            }
        }
        var error = new StringWriter();
        // Runs the updater in-process on the filtered zip with the PostgreSQL platform and this
        // database's connection string. Normal output is thrown away, while error output is
        // collected so that it becomes the failure message when the exit code is not 0.
        Assert.True(await Privobex.DbUpdater.ConsoleHost.RunAsync(["update", zipPath, "--platform=pgsql", "--connection-string=" + this.db.ConnectionString], TextWriter.Null, error) == 0, error.ToString());
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public async Task ManualExecutionRunsFromPendingToCompletedWithItsLog()
    {
        // The third argument is true. Further down, the test reads HighAvailability_Indicator
        // straight from the table and expects Y on this row.
        int id = DB.Executions_CreateManualExecution("Import Application", "<config/>", true).Value;
        // A newly created execution is already listed for execution before BeginExecution has been
        // called.
        Assert.Contains(await DB.Executions_GetExecutionsToExecuteOrCancelAsync(null), e => e.Execution_Id == id);
        await DB.Executions_BeginExecutionAsync(id);
        Assert.Equal("X", (await DB.Executions_GetExecutionAsync(id)).ExecutionRunState_Code);

        // The root scope has empty text and no parent; the child names the root as its parent. The
        // assertion below shows that they are numbered 1 and 2 within the execution, in the order
        // they were created.
        int root = DB.Executions_CreateLogScope(id, [], null, DateTime.UtcNow).Value;
        int child = DB.Executions_CreateLogScope(id, Encoding.UTF8.GetBytes("step"), root, DateTime.UtcNow).Value;
        DB.Executions_AddLogEntry(id, child, 0, Encoding.UTF8.GetBytes("debug"), DateTime.UtcNow);
        // Two entries are logged in the child scope, at levels 0 and 20. The scopes later report
        // 20 for the child and null for the root, so a scope's highest level is taken only from
        // its own entries and is not carried up to the parent.
        DB.Executions_AddLogEntry(id, child, 20, Encoding.UTF8.GetBytes("careful"), DateTime.UtcNow);
        DB.Executions_CompleteLogScope(id, child, DateTime.UtcNow);
        // Completing with a null status leaves the status to the routine. The test expects W here,
        // after a level-20 entry was logged.
        await DB.Executions_CompleteExecutionAsync(id, null);

        using var ctx = new DB.Context();
        var scopes = ctx.Executions_GetExecutionLogScopes(id);
        Assert.Equal([(1, (int?)null, (int?)null), (2, 1, 20)], scopes.Select(s => (s.Scope_Sequence, s.Parent_Scope_Sequence, s.HighestLogEntry_Level)));
        // With these arguments only the level-20 entry of the child scope comes back, while the
        // execution-wide call below, whose last argument is true, returns both entries.
        Assert.Equal(["careful"], ctx.Executions_GetLogEntries(id, child, null, false).Select(e => Encoding.UTF8.GetString(e.LogEntry_Text)));
        Assert.Equal(2, (await DB.Executions_GetLogEntriesAsync(id, null, null, true)).Count);
        // Asking for the partial log from sequence 1 returns only sequence 2, so the starting
        // sequence itself is not included; 500 caps the number of rows.
        Assert.Equal([2], (await ctx.Executions_GetPartialExecutionLogAsync(id, 1, true, 500)).Select(e => e.LogEntry_Sequence));

        var done = DB.Executions_GetExecution(id);
        // The high availability flag is read with raw SQL, and the Scalar result is cast to string
        // to compare it with the expected code.
        Assert.Equal(("C", "W", "Y"), (done.ExecutionRunState_Code, done.ExecutionStatus_Code, (string)this.Scalar($"SELECT \"HighAvailability_Indicator\" FROM \"Executions\" WHERE \"Execution_Id\" = {id}")));
        Assert.Equal("Import Application", DB.Executions_GetManualExecution(id).ExecutionType_Name);
        // Once the execution is completed, it drops out of the list of executions to run or
        // cancel.
        Assert.DoesNotContain(await DB.Executions_GetExecutionsToExecuteOrCancelAsync(null), e => e.Execution_Id == id);
    }

    [Fact]
    public async Task CancelEndsPendingRunsAndFlagsRunningOnesAndStartCleanupFailsThoseLeftRunning()
    {
        // Three manual executions are created. The second and third are begun and the first is
        // left pending; cancellation is then applied to the first two only.
        int pending = DB.Executions_CreateManualExecution("a", null).Value;
        int running = DB.Executions_CreateManualExecution("b", null).Value;
        int orphan = DB.Executions_CreateManualExecution("c", null).Value;
        await DB.Executions_BeginExecutionAsync(running);
        await DB.Executions_BeginExecutionAsync(orphan);

        using (var ctx = new DB.Context())
        {
            // Both cancellations run on one DB.Context, which the using block disposes before the
            // results are read through DB.
            await ctx.Executions_CancelExecutionAsync(pending);
            await ctx.Executions_CancelExecutionAsync(running);
        }

        // The cancelled execution that was never begun ends at once with run state C and status E.
        Assert.Equal(("C", "E"), (DB.Executions_GetExecution(pending).ExecutionRunState_Code, DB.Executions_GetExecution(pending).ExecutionStatus_Code));
        // The begun and cancelled execution stays listed, so that whatever polls this list still
        // sees it. The begun but uncancelled one is not listed, and neither is the one that has
        // already ended.
        Assert.Equal([running], (await DB.Executions_GetExecutionsToExecuteOrCancelAsync(null)).Select(e => e.Execution_Id));

        // Cleanup at service start with a null argument ends every execution still begun,
        // cancelled or not, with C and E.
        await DB.Executions_ServiceStartCleanupAsync(null);
        Assert.All(new[] { running, orphan }.Select(DB.Executions_GetExecution), e => Assert.Equal(("C", "E"), (e.ExecutionRunState_Code, e.ExecutionStatus_Code)));
    }

    [Fact]
    public async Task ClusterNodeClaimsUnassignedPendingExecutions()
    {
        DB.ClusterNodes_CreateOrUpdate("srv", "S", null);
        int node = DB.ClusterNodes_GetNodes("S").Single().ClusterNode_Id;
        int id = DB.Executions_CreateManualExecution("a", null, true).Value;

        // The execution was created with true as its third argument, and it is returned to the
        // only registered node.
        Assert.Equal([id], (await DB.Executions_GetExecutionsToExecuteOrCancelAsync(node)).Select(e => e.Execution_Id));
        // After that, a query with another id, node + 1, returns nothing. No node with that id was
        // registered here.
        Assert.Empty(await DB.Executions_GetExecutionsToExecuteOrCancelAsync(node + 1));
    }

    [Fact]
    public async Task TypedExecutionsKeepWhatTheyWereCreatedWithAndManualActionsComplete()
    {
        using var ctx = new DB.Context();
        // Build trigger execution: a plan name, no repository monitor and resource monitor 7. All
        // three are read back unchanged below.
        int trigger = (await ctx.Executions_CreateBuildTriggerExecutionAsync("deploy-all", null, 7, false)).Value;
        var triggerExec = await DB.Executions_GetBuildTriggerExecutionAsync(trigger);
        Assert.Equal(("deploy-all", (int?)null, (int?)7), (triggerExec.Plan_Name, triggerExec.RepositoryMonitor_Id, triggerExec.ResourceMonitor_Id));

        // Adds an active policy row with purge type L and no retention size. Policy returns the
        // new RetentionPolicy_Id.
        int policy = this.Policy("L", 'Y', null);
        int run = (await DB.Executions_CreateRetentionPolicyExecutionAsync(policy, true, false)).Value;
        var runExec = await ctx.Executions_GetRetentionPolicyExecutionAsync(run);
        // The second argument, true, comes back as Simulation_Indicator on the retention policy
        // execution; the nullable value is unwrapped and cast to bool.
        Assert.Equal((policy, true), (runExec.RetentionPolicy_Id, (bool)runExec.Simulation_Indicator.Value));

        // The first call creates the manual action on the policy run with a task name, a
        // description and an assigned principal; the null last argument leaves it incomplete.
        DB.Executions_CreateOrUpdateManualAction(run, null, "Approve", "Check it", "admins", null);
        // The second call passes only a user name and 1, with the other arguments null. Afterwards
        // the action reads complete, keeps its earlier task name and principal, and has the user
        // name stored in CompletedBy_User_Name.
        DB.Executions_CreateOrUpdateManualAction(run, "alice", null, null, null, 1);
        // The completed action is still returned by GetManualActionsInProgress, and it is the only
        // one.
        var action = DB.Executions_GetManualActionsInProgress().Single();
        Assert.Equal(("Approve", "admins", true), (action.Task_Name, action.AssignedTo_Principal_Name, (bool)action.ActionComplete_Indicator));
        Assert.Equal("alice", this.Scalar("SELECT \"CompletedBy_User_Name\" FROM \"ManualActions\""));
    }

    [Fact]
    public void RelatedExecutionsAreTheStageRunAndItsTargets()
    {
        // Execution 10 is a stage deployment run for promotion 1. Executions 11 and 12 are its
        // targets at indexes 0 and 1. Execution 13 targets the same promotion but has no
        // deployment execution.
        this.Execute("""
            INSERT INTO "Applications" ("Application_Id", "Application_Name") VALUES (1, 'App');
            INSERT INTO "Builds" ("Build_Id", "Application_Id", "Build_Number", "Build_Sequence") VALUES (1, 1, '1', 1);
            INSERT INTO "BuildPromotions" ("Promotion_Id", "Build_Id", "PipelineStage_Name", "PromotionStatus_Name", "Promoted_Date") VALUES (1, 1, 'Test', 'Completed', now());
            INSERT INTO "Executions" ("Execution_Id", "ExecutionMode_Code", "CreatedOn_Date", "Start_Date") VALUES (10, 'S', now(), now()), (11, 'B', now(), now()), (12, 'B', now(), now()), (13, 'B', now(), now());
            INSERT INTO "PipelineStageDeploymentExecutions" VALUES (10, 1);
            INSERT INTO "PipelineStageTargetExecutions" ("Execution_Id", "Promotion_Id", "PipelineStageDeploymentExecution_Id", "PipelineStageTarget_Index") VALUES (11, 1, 10, 0), (12, 1, 10, 1), (13, 1, NULL, 0);
            """);

        // Starting from one target, the routine returns the stage run and all of its targets,
        // ordered by id.
        Assert.Equal([10, 11, 12], DB.Executions_GetExecutionAndRelated(12).Select(e => e.Execution_Id));
        // A target with a null PipelineStageDeploymentExecution_Id has no related executions and
        // comes back alone.
        Assert.Equal([13], DB.Executions_GetExecutionAndRelated(13).Select(e => e.Execution_Id));
    }

    [Fact]
    public async Task SystemExecutionPurgeKeepsTheNewestOfEachModeAndTheirLogs()
    {
        // Three completed manual executions and one completed retention policy run serve as purge
        // candidates. A fourth manual execution, running, is created but never completed.
        var manual = Enumerable.Range(0, 3).Select(_ => DB.Executions_CreateManualExecution("m", null).Value).ToList();
        int retention = this.Policy("R", 'Y', null);
        int policyRun = (await DB.Executions_CreateRetentionPolicyExecutionAsync(retention, false, false)).Value;
        int running = DB.Executions_CreateManualExecution("m", null).Value;
        foreach (var id in manual.Append(policyRun))
        {
            DB.Executions_CreateLogScope(id, [], null, DateTime.UtcNow);
            // Scope sequence 1 refers to the single scope just created for this execution, since
            // each execution numbers its scopes from 1.
            DB.Executions_AddLogEntry(id, 1, 1, [], DateTime.UtcNow);
            DB.Executions_CompleteExecution(id, "S");
        }

        // Purging with 1 keeps the newest completed execution of each mode. Traced: of the three
        // manual runs only manual[2] stays, the policy run stays as the only one of its mode, and
        // the never-completed execution is kept.
        await DB.Executions_PurgeSystemExecutionsAsync(1);

        // array_agg comes back from Npgsql as an int array. The expected ids are sorted to match
        // its ORDER BY.
        Assert.Equal(new[] { manual[2], policyRun, running }.Order(), (int[])this.Scalar("SELECT array_agg(\"Execution_Id\" ORDER BY \"Execution_Id\") FROM \"Executions\""));
        // Two log entries remain, those of manual[2] and the policy run; the purged executions
        // took their logs with them.
        Assert.Equal(2L, this.Scalar("SELECT count(*) FROM \"ExecutionLogEntries\""));
    }

    [Fact]
    public async Task LockPlacesAreTakenInTurnByNameInAnyCase()
    {
        int first = DB.Executions_CreateManualExecution("a", null).Value;
        int second = DB.Executions_CreateManualExecution("b", null).Value;
        int third = DB.Executions_CreateManualExecution("c", null).Value;

        // Entering a lock returns the caller's place in its queue. Deploy and DEPLOY name the same
        // lock, so they get places 1 and 2, while other starts its own queue at 1.
        Assert.Equal(1, await DB.ExclusiveLocks_EnterLockAsync("Deploy", first));
        Assert.Equal(2, await DB.ExclusiveLocks_EnterLockAsync("DEPLOY", second));
        Assert.Equal(1, await DB.ExclusiveLocks_EnterLockAsync("other", third));
        // Place 2 cannot acquire while place 1 still holds the lock.
        Assert.False(await DB.ExclusiveLocks_TryAcquireLockAsync("deploy", 2));

        DB.ExclusiveLocks_ReleaseLock("deploy", 1);
        // Releasing place 1 lets place 2 acquire.
        Assert.True(await DB.ExclusiveLocks_TryAcquireLockAsync("deploy", 2));

        // A completed execution's place no longer holds the lock.
        Assert.Equal(3, await DB.ExclusiveLocks_EnterLockAsync("deploy", first));
        DB.Executions_CompleteExecution(second, "E");
        // Place 3 acquires once the execution holding place 2 is completed, even though place 2
        // was never released.
        Assert.True(await DB.ExclusiveLocks_TryAcquireLockAsync("deploy", 3));
    }

    [Fact]
    public async Task EventOccurrencesListNewestFirstAfterAGivenOneWithTheirDetails()
    {
        // Three occurrences of one event are seeded: 1 and 3 belong to application 1, and 2 has no
        // application. Only occurrence 3 has a detail row.
        this.Execute("""
            INSERT INTO "Applications" ("Application_Id", "Application_Name") VALUES (1, 'App');
            INSERT INTO "Events" VALUES ('BuildDeployed', 'Build deployed');
            INSERT INTO "EventOccurences" ("EventOccurence_Id", "Event_Code", "Occurence_Date", "Application_Id") VALUES (1, 'BuildDeployed', now(), 1), (2, 'BuildDeployed', now(), NULL), (3, 'BuildDeployed', now(), 1);
            INSERT INTO "EventOccurenceDetails" VALUES (3, 'PipelineStage_Name', 'Test');
            """);

        // With 1 as the second argument only the newest occurrence comes back. With 1 as the third
        // argument the test expects the occurrences with ids above 1, newest first.
        Assert.Equal([3], (await DB.Events_GetEventOccurrencesAsync(null, 1, null)).Select(o => o.EventOccurence_Id));
        Assert.Equal([3, 2], (await DB.Events_GetEventOccurrencesAsync(null, null, 1)).Select(o => o.EventOccurence_Id));
        // Filtering by application 1 leaves out occurrence 2, which has no application.
        Assert.Equal([3, 1], DB.Events_GetEventOccurrences(applicationId: 1).Select(o => o.EventOccurence_Id));

        var occurrence = await DB.Events_GetEventOccurrenceAsync(3);
        // The extended row carries the description from the Events table for the occurrence's
        // event code.
        Assert.Equal("Build deployed", occurrence.EventOccurences_Extended.Single().Event_Description);
        Assert.Equal(("PipelineStage_Name", "Test"), occurrence.EventOccurenceDetails.Select(d => (d.Detail_Name, d.Detail_Value)).Single());
    }

    [Fact]
    public async Task EventListenerFiltersAreReplacedOnEditAndGoWithTheListener()
    {
        this.Execute("""INSERT INTO "Applications" ("Application_Id", "Application_Name") VALUES (1, 'A'), (2, 'B');""");
        // Creates two listeners. The Email listener has two comma-separated events, application 1
        // and the stages Test and Prod, separated by three pipes. The Any listener has no
        // applications and no stages. A null last argument creates a new listener.
        DB.EventListeners_CreateOrUpdateEventListener("Email", "<x/>", "alice", true, "BuildDeployed,ReleaseCreated", "1", "", "Test|||Prod", "|||", null);
        DB.EventListeners_CreateOrUpdateEventListener("Any", "<y/>", "bob", false, "BuildDeployed", "", "", "", "|||", null);

        using var ctx = new DB.Context();
        var all = ctx.EventListeners_GetEventListeners(null);
        int id = all.EventListeners.Single(l => l.EventListener_Name == "Email").EventListener_Id;
        // The stage rows of both listeners come back together; they are sorted because the
        // routine's order is not asserted.
        Assert.Equal(["Prod", "Test"], all.EventListenerStages.Select(s => s.PipelineStage_Name).Order());
        // For application 2 only the listener without applications is returned; the listener tied
        // to application 1 is left out.
        Assert.Equal(["Any"], (await DB.EventListeners_GetEventListenersAsync(2)).EventListeners.Select(l => l.EventListener_Name));

        // Editing by id replaces the events, applications and stages with the new lists. The empty
        // stage string clears them all.
        DB.EventListeners_CreateOrUpdateEventListener("Email", "<x2/>", "carol", false, "BuildDeployed", "2", "", "", "|||", id);
        var edited = DB.EventListeners_GetEventListener(id);
        // The owner stays as created, even though the edit passed a different owner; the active
        // flag does follow the edit and becomes false.
        Assert.Equal(("alice", false), (edited.EventListeners.Single().Owner_User_Name, (bool)edited.EventListeners.Single().Active_Indicator));
        Assert.Equal([2], edited.EventListenerApplications.Select(a => a.Application_Id));
        Assert.Empty(edited.EventListenerStages);

        await ctx.EventListeners_DeleteEventListenerAsync(id);
        Assert.Empty(DB.EventListeners_GetEventListener(id).EventListeners);
        // After the delete, one EventListenerEvents row is left, the event of the other listener.
        // The deleted listener's events went with it.
        Assert.Equal(1L, this.Scalar("SELECT count(*) FROM \"EventListenerEvents\""));
    }

    [Fact]
    public void NotificationsListNewestFirstAndUnreadOnlyWhenAsked()
    {
        DB.Notifications_AddNotification("first", "body");
        DB.Notifications_AddNotification("second", null);
        var all = DB.Notifications_GetNotifications(null, false);
        // Notifications come back newest first, so all[0] is the second one added.
        Assert.Equal(["second", "first"], all.Select(n => n.Subject_Text));

        DB.Notifications_SetReadIndicator(all[0].Notification_Id, true);
        // After the newest one is marked read, the unread-only query returns just the older one; 5
        // caps the number of rows.
        Assert.Equal(["first"], DB.Notifications_GetNotifications(5, unreadOnly: true).Select(n => n.Subject_Text));
        Assert.True(DB.Notifications_GetNotification(all[0].Notification_Id).Read_Indicator);

        DB.Notifications_DeleteNotification(all[1].Notification_Id);
        // GetNotification returns null for a deleted id instead of throwing.
        Assert.Null(DB.Notifications_GetNotification(all[1].Notification_Id));
    }

    [Fact]
    public async Task LogMessagesFilterByLevelAndCategoryAndPurgeKeepsTheNewest()
    {
        // The four rows share one now() value, since PostgreSQL fixes now() for the transaction.
        // Any newest-first order seen below therefore comes down to insertion order.
        this.Execute("""
            INSERT INTO "LogMessages" ("Category_Name", "Message_Level", "Message_Text", "Logged_Date")
            VALUES ('Agents', 3, 'a', now()), (NULL, 2, 'b', now()), ('Agents', 1, 'c', now()), ('', 3, 'd', now());
            """);

        // An empty category string matches both the null and the empty-string rows, here d and b,
        // newest first.
        Assert.Equal(["d", "b"], DB.Context.Default.LogMessages_GetMessages(10, 2, "").Select(m => m.Message_Text));
        Assert.Equal(["c", "a"], DB.Context.Default.LogMessages_GetMessages(null, null, "Agents").Select(m => m.Message_Text));
        Assert.Contains(DB.LogMessages_GetCategories(), c => c.Category_Name == "Agents");

        // Purging with 2 keeps the two most recently inserted messages, d and c, and removes a and
        // b.
        await DB.LogMessages_PurgeOldMessagesAsync(2);
        var left = DB.Context.Default.LogMessages_GetMessages(null, null, null);
        Assert.Equal(["d", "c"], left.Select(m => m.Message_Text));

        // DeleteMessages with an id removes only that message; c is still readable by its id
        // afterwards.
        DB.LogMessages_DeleteMessages(left[0].LogMessage_Id);
        Assert.Equal("c", DB.LogMessages_GetMessage(left[1].LogMessage_Id).Message_Text);
        // With no ids, DeleteMessages removes every message.
        DB.LogMessages_DeleteMessages();
        Assert.Empty(DB.Context.Default.LogMessages_GetMessages(null, null, null));
    }

    [Fact]
    public async Task RetentionPoliciesPurgeOnlyInactiveReleasesAndBuildsBeyondThoseKept()
    {
        // Releases 1 and 3 are Deployed, 2 is Cancelled and 4 is Active. Builds 1 and 2 are
        // Rejected and build 3 is Active, all of them in release 4. Artifacts exist for builds 1
        // and 3.
        this.Execute("""
            INSERT INTO "Applications" ("Application_Id", "Application_Name") VALUES (1, 'App');
            INSERT INTO "Releases" ("Release_Id", "Application_Id", "Release_Number", "Release_Sequence", "ReleaseStatus_Name")
            VALUES (1, 1, '1.0', 1, 'Deployed'), (2, 1, '2.0', 2, 'Cancelled'), (3, 1, '3.0', 3, 'Deployed'), (4, 1, '4.0', 4, 'Active');
            INSERT INTO "Builds" ("Build_Id", "Application_Id", "Release_Id", "Build_Number", "Build_Sequence", "BuildStatus_Name")
            VALUES (1, 1, 4, '1', 1, 'Rejected'), (2, 1, 4, '2', 2, 'Rejected'), (3, 1, 4, '3', 3, 'Active');
            INSERT INTO "BuildArtifacts" ("Build_Id", "Artifact_Name", "Created_Date") VALUES (1, 'x', now()), (3, 'y', now());
            """);
        int keepOne = this.Policy("R", 'Y', 1);
        // A second policy is inactive. It is left out of the policy list below, which therefore
        // shows only active policies.
        this.Policy("B", 'N', 1);

        Assert.Equal([keepOne], (await DB.RetentionPolicies_GetRetentionPoliciesAsync(manualOnly: false)).Select(p => p.RetentionPolicy_Id));
        using var ctx = new DB.Context();
        Assert.Equal(1, (await ctx.RetentionPolicies_GetRetentionPolicyAsync(keepOne)).Retention_Size);
        // Policy keepOne keeps 1 of the inactive releases. Traced: 3.0 is the newest inactive
        // release and is kept, 4.0 is active, so 1.0 and 2.0 are purged.
        Assert.Equal(["1.0", "2.0"], (await ctx.RetentionPolicies_GetReleasesToPurgeAsync(keepOne)).Select(r => r.Release_Number));
        // The same retention size applies to builds: build 2 is the newest inactive one and is
        // kept, build 3 is active, so only build 1 is purged.
        Assert.Equal([1], (await ctx.RetentionPolicies_GetBuildsToPurgeAsync(keepOne)).Select(b => b.Build_Id));
        // Artifacts to purge belong only to build 1. Build 3's artifact stays with its active
        // build.
        Assert.Equal([1], (await DB.RetentionPolicies_GetArtifactsToPurgeAsync(keepOne)).Select(a => a.Build_Id));
        // No execution logs were seeded, so no build qualifies for log purging.
        Assert.Empty(await ctx.RetentionPolicies_GetBuildsWithLogsToPurgeAsync(keepOne));
    }

    [Fact]
    public async Task ClusterNodesRegisterOncePerNameAndTypeAndNodeMessagesPurgeByAge()
    {
        DB.ClusterNodes_CreateOrUpdate("srv", "S", "<a/>");
        // A second registration under the same name and type updates the row in place; the service
        // node keeps the last configuration and is live.
        DB.ClusterNodes_CreateOrUpdate("srv", "S", "<b/>");
        DB.ClusterNodes_CreateOrUpdate("srv", "W", null);
        var service = (await DB.ClusterNodes_GetNodesAsync("S")).Single();
        Assert.Equal(("<b/>", true), (service.Node_Configuration, (bool)service.Live_Indicator));
        // The same name with type W is a separate node, so two nodes exist in total.
        Assert.Equal(2, DB.ClusterNodes_GetNodes().Count);

        DB.ClusterNodes_SetMessengerEndpoint(service.ClusterNode_Id, "http://127.0.0.1:8080");
        Assert.Equal("http://127.0.0.1:8080", DB.ClusterNodes_GetNodes("S").Single().MessengerEndpointAddress_Text);

        // One message is received an hour ago and one an hour ahead, both in UTC. AT TIME ZONE
        // 'UTC' yields a timestamp without zone, which matches the DateTime.UtcNow cutoff below.
        this.Execute($"""INSERT INTO "NodeMessages" ("ClusterNode_Id", "Received_Date") VALUES ({service.ClusterNode_Id}, (now() AT TIME ZONE 'UTC') - interval '1 hour'), ({service.ClusterNode_Id}, (now() AT TIME ZONE 'UTC') + interval '1 hour')""");
        // Purging with the current UTC time removes only the message received before it and
        // returns the count, 1.
        Assert.Equal(1, await DB.NodeMessages_PurgeMessagesAsync(DateTime.UtcNow));
    }

    [Fact]
    public void TemporaryFilesAreWrittenOverByName()
    {
        DB.TemporaryFiles_WriteFile("pipeline-1", [1]);
        // Writing to an existing name overwrites its content instead of adding a second file.
        DB.TemporaryFiles_WriteFile("pipeline-1", [2]);
        DB.TemporaryFiles_WriteFile("script-1", [3]);

        Assert.Equal([2], DB.TemporaryFiles_GetFiles("pipeline-1").Single().Content_Bytes);
        DB.TemporaryFiles_DeleteFile("pipeline-1");
        Assert.Equal(["script-1"], DB.TemporaryFiles_GetFiles().Select(f => f.File_Name));
    }

    /// <summary>
    /// Inserts a retention policy through interpolated SQL with a purge type code, an active
    /// character and a retention size, or NULL when size is null. The new id is read back through
    /// RETURNING and cast from the Scalar result.
    /// </summary>
    private int Policy(string purgeType, char active, int? size) => (int)this.Scalar(
        $"""INSERT INTO "RetentionPolicies" ("PurgeType_Code", "Active_Indicator", "Retention_Size", "CreatedOn_Date") VALUES ('{purgeType}', '{active}', {size?.ToString() ?? "NULL"}, now()) RETURNING "RetentionPolicy_Id" """);

    /// <summary>
    /// Blocks on the async TestDatabase calls so that synchronous tests can use them. GetResult
    /// rethrows the original exception rather than an AggregateException.
    /// </summary>
    private object Scalar(string sql) => this.db.ScalarAsync(sql).GetAwaiter().GetResult();
    private void Execute(string sql) => this.db.ExecuteAsync(sql).GetAwaiter().GetResult();
}
