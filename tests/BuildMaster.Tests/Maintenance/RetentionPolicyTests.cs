/*
 * Tests the retention policy runner and the executions it queues, one test per purge type: R
 * (releases), B (builds), L (logs) and A (artifacts). Policies are inserted with SQL and a
 * back-dated creation time. RunPoliciesAsync starts a Service and triggers the "Retention Policy
 * Dispatcher", then waits for the row in RetentionPolicyExecutions. It then triggers the
 * "Execution Dispatcher" and waits for that execution to succeed. The test then checks which
 * builds, releases, log entries or artifact files remain.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BuildMaster.Core.Tests;
using Privobex;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.BuildMaster.Windows.ServiceApplication.Retention;
using Xunit;

namespace BuildMaster.Tests.Maintenance;

/// <summary>
/// The retention policy runner queues an execution for each due policy; the execution purges what the policy names.
/// The test's application has release 1.0 with builds 1–3 (1 and 2 rejected, 3 active).
/// </summary>
[Collection("Database")]
public sealed class RetentionPolicyTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();
    private int app;
    /// <summary>
    /// Build ids in creation order: indexes 0 and 1 are rejected below and index 2 stays active.
    /// </summary>
    private int[] builds = [];

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
        this.app = (await DB.Applications_CreateApplicationAsync("App", "MajorMinor", "Sequential"))!.Value;
        DB.Releases_CreateOrUpdateRelease(this.app, "1.0", "Rel", null);
        using var ctx = new DB.Context();
        for (int i = 0; i < 3; i++)
            this.builds = [.. this.builds, await ctx.Builds_CreateBuildAsync(this.app, "1.0", null, "Rel", "Admin")];
        await ctx.Builds_RejectBuildAsync(this.builds[0], "Admin", null);
        await ctx.Builds_RejectBuildAsync(this.builds[1], "Admin", null);
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    /// <summary>A policy made an hour ago (policies wait 30 minutes after a change).</summary>
    private Task AddPolicyAsync(string type, int? size, bool orphans = false, string age = "1 hour", char active = 'Y') => this.db.ExecuteAsync(
        $"""
        INSERT INTO "RetentionPolicies" ("RetentionPolicy_Name", "PurgeType_Code", "Retention_Size", "PurgeOrphanedArtifacts_Indicator", "CreatedOn_Date", "Active_Indicator")
        VALUES ('{type}', '{type}', {size?.ToString() ?? "NULL"}, '{(orphans ? "Y" : "N")}', now() AT TIME ZONE 'UTC' - interval '{age}', '{active}')
        """);

    /// <summary>Runs the retention policy dispatcher; the execution dispatcher then runs the policy's execution.</summary>
    private async Task RunPoliciesAsync()
    {
        // Besides the retention runner, the Service adds the execution dispatcher and the runners
        // it uses.
        using var service = await Service.StartAsync(this.db.DataDirectory, new RetentionPolicyRunner());
        await service.RunOnceAsync("Retention Policy Dispatcher", null);
        // Waits for the execution that the policy dispatcher queued for the single due policy.
        var executionId = await this.db.WaitForExecutionIdAsync("SELECT \"Execution_Id\" FROM \"RetentionPolicyExecutions\"");

        // The queued execution only runs once the execution dispatcher is triggered.
        await service.RunOnceAsync("Execution Dispatcher", null);
        Assert.Equal("S", (await Runner.WaitForExecutionAsync(executionId)).ExecutionStatus_Code);
    }

    [Fact]
    public async Task EachDueActivePolicyIsQueuedInTurn()
    {
        // Created 10 minutes ago, so it is still within the 30-minute wait and must not be queued
        // yet.
        await this.AddPolicyAsync("R", 1, age: "10 minutes");
        await this.AddPolicyAsync("B", 1);
        await this.AddPolicyAsync("L", null);
        // Inactive, so it must be skipped even though it is old enough.
        await this.AddPolicyAsync("A", null, active: 'N');

        // one policy at a time: the changed one first (it waits), then the two due ones
        await new RetentionPolicyRunner().RunOnceAsync();
        // HAVING count(*) = 2 makes the query return no row until both executions exist, so the
        // wait lasts until the runner has queued both due policies.
        await this.db.WaitForExecutionIdAsync("SELECT max(\"Execution_Id\") FROM \"RetentionPolicyExecutions\" HAVING count(*) = 2");

        // Ordered by policy id, only B and L appear: R was too new and A was inactive.
        Assert.Equal("B,L", await this.db.ScalarAsync("SELECT string_agg(p.\"PurgeType_Code\", ',' ORDER BY p.\"RetentionPolicy_Id\") FROM \"RetentionPolicyExecutions\" x JOIN \"RetentionPolicies\" p USING (\"RetentionPolicy_Id\")"));
    }

    [Fact]
    public async Task BuildPolicyKeepsTheNewestFinishedBuilds()
    {
        await this.AddPolicyAsync("B", 1);

        await this.RunPoliciesAsync();

        // Build 3 is active and not counted. Of the finished (rejected) builds, keeping 1 keeps
        // build 2 and purges build 1, so the list reads newest first.
        Assert.Equal([this.builds[2], this.builds[1]], DB.Builds_GetBuilds(this.app).Select(b => b.Build_Id));
    }

    [Fact]
    public async Task ReleasePolicyKeepsTheNewestFinishedReleasesWithTheirBuilds()
    {
        // After this loop and the cancellations, 1.0 and 1.1 are finished and 2.0 is still open.
        // Keeping 1 finished release should keep 1.1 and purge 1.0. Since all three builds belong
        // to 1.0, no builds are left.
        foreach (var release in new[] { "1.1", "2.0" })
            DB.Releases_CreateOrUpdateRelease(this.app, release, "Rel", null);
        DB.Releases_CancelRelease(this.app, "1.0", null);
        DB.Releases_CancelRelease(this.app, "1.1", null);
        await this.AddPolicyAsync("R", 1);

        await this.RunPoliciesAsync();

        Assert.Equal(["1.1", "2.0"], DB.Releases_GetReleases(this.app).Select(r => r.Release_Number).Order());
        Assert.Empty(DB.Builds_GetBuilds(this.app));
    }

    [Fact]
    public async Task LogPolicyPurgesTheOldestLogsOfFinishedBuildsUntilTheLogsAreUnderItsSize()
    {
        using var ctx = new DB.Context();
        var executions = new int[3];
        foreach (var (build, i) in this.builds.Select((b, i) => (b, i)))
        {
            // Each build gets one execution with one 700 KiB log entry, about 2.1 MB across the
            // three.
            executions[i] = await ctx.Builds_CreateBuildExecutionAsync(build, "Build", null, "Admin");
            var scope = DB.Executions_CreateLogScope(executions[i], null, null, DateTime.UtcNow);
            var text = new byte[700 * 1024];
            Random.Shared.NextBytes(text);
            DB.Executions_AddLogEntry(executions[i], scope, 1, text, DateTime.UtcNow);
            DB.Executions_CompleteExecution(executions[i], null);
        }

        // 2.1 MB of logs: a policy keeping 3 MB waits, one keeping 2 MB purges the oldest finished build's until under it
        await this.AddPolicyAsync("L", 3);
        // With a 3 MB limit the 2.1 MB of logs are under size, so the policy reports it should not
        // run.
        Assert.False(await RetentionPolicyBase.CreateRetentionPolicy(Assert.Single(await DB.RetentionPolicies_GetRetentionPoliciesAsync(false))).ShouldRunAsync());
        // At 2 MB, purging the oldest finished build's log drops the total to about 1.4 MB, which
        // is enough.
        await this.db.ExecuteAsync("UPDATE \"RetentionPolicies\" SET \"Retention_Size\" = 2");

        await this.RunPoliciesAsync();

        // Counts the log entries left per execution, in build order.
        var left = await Task.WhenAll(executions.Select(async e => (await DB.Executions_GetLogEntriesAsync(e, null, null, true)).Count));
        // Only the first build's log is purged; the second build is also finished but is not
        // needed to get under the limit.
        Assert.Equal([0, 1, 1], left);
    }

    [Fact]
    public async Task ArtifactPolicyDeletesTheFilesAndRowsOfFinishedBuildsAndOrphans()
    {
        var basePath = Path.Combine(this.db.DataDirectory, "artifacts");
        BuildMasterConfig.Artifacts.BasePath = basePath;
        // File-system mode with a base path inside the test's data directory, so the files below
        // are where the purge looks.
        BuildMasterConfig.Artifacts.Mode = ArtifactStorageMode.FileSystem;
        string File(int build, string name)
        {
            var path = Path.Combine(basePath, "A" + this.app, "R1", "B" + build, name + ".zip");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            System.IO.File.WriteAllBytes(path, [1, 2, 3]);
            return path;
        }

        var old = File(this.builds[0], "Web");
        var older = File(this.builds[1], "Web");
        var active = File(this.builds[2], "Web");
        // Build 999 has a file but no artifact row, so it counts as an orphan.
        var orphan = File(999, "Gone");
        await DB.Artifacts_CreateOrUpdateArtifactAsync(this.builds[0], "Web", old, null);
        await DB.Artifacts_CreateOrUpdateArtifactAsync(this.builds[1], "Web", older, null);
        await DB.Artifacts_CreateOrUpdateArtifactAsync(this.builds[2], "Web", active, null);
        // The orphan flag is set so the purge also removes files that have no artifact row.
        await this.AddPolicyAsync("A", null, orphans: true);

        await this.RunPoliciesAsync();

        // The files of both rejected builds and the orphan are gone; only the active build's file
        // remains.
        Assert.Equal((false, false, true, false), (System.IO.File.Exists(old), System.IO.File.Exists(older), System.IO.File.Exists(active), System.IO.File.Exists(orphan)));
        Assert.Equal([this.builds[2]], DB.Artifacts_GetArtifacts(this.app).Select(a => a.Build_Id));
    }
}
