/*
 * Covers the database routines for builds, promotions, executions, test results, build notes,
 * artifacts, outputs, packages and containers. Each test gets a fresh schema with the fixed ids
 * and links described in the setup comment, so the expected id lists can be traced back to those
 * inserts. The tests read through static DB calls and through DB.Context instances, change rows,
 * then check the effects through the same routines or through raw SQL counts.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Npgsql;
using Privobex.BuildMaster.Data;
using Xunit;

namespace BuildMaster.Core.Tests.Routines;

/// <summary>The routines of builds, their executions, test results, artifacts, outputs, packages and containers, through DB.</summary>
[Collection("Database")]
public sealed class BuildsTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
        // App 1 has release 1.0 (pipeline "Rel") with builds 1 and 2, and build 3 outside any release;
        // build 1 went to Integration (execution 1, finished with a warning, two tests) and is
        // now in Testing (execution 2, running); App 2 has build 4.
        await this.db.ExecuteAsync(
            """
            INSERT INTO "Applications" ("Application_Id", "Application_Name") VALUES (1, 'App'), (2, 'Other');
            INSERT INTO "Environments" ("Environment_Id", "Environment_Name") VALUES (1, 'Test');
            INSERT INTO "Releases" ("Release_Id", "Application_Id", "Release_Number", "Release_Sequence", "Pipeline_Name") VALUES (1, 1, '1.0', 1, 'Rel');
            INSERT INTO "Builds" ("Build_Id", "Application_Id", "Release_Id", "Build_Number", "Build_Sequence", "BuildStatus_Name") VALUES
                (1, 1, 1, '1', 1, 'Active'), (2, 1, 1, '2', 2, 'Rejected'), (3, 1, NULL, '1', 1, 'Active'), (4, 2, NULL, '1', 1, 'Active');
            INSERT INTO "BuildPromotions" ("Promotion_Id", "Build_Id", "PipelineStage_Name", "PromotionStatus_Name", "Promoted_Date") VALUES
                (1, 1, 'Integration', 'Completed', now()), (2, 1, 'Testing', 'Executing', now());
            INSERT INTO "Executions" ("Execution_Id", "ExecutionMode_Code", "ExecutionRunState_Code", "ExecutionStatus_Code", "Application_Id", "Environment_Id", "CreatedOn_Date", "Start_Date", "End_Date")
                 VALUES (1, 'B', 'C', 'W', 1, 1, now(), now(), now()), (2, 'B', 'X', NULL, 1, 1, now(), now(), NULL);
            INSERT INTO "PipelineStageTargetExecutions" ("Execution_Id", "Promotion_Id") VALUES (1, 1), (2, 2);
            INSERT INTO "BuildTestResults" ("Execution_Id", "Test_Sequence", "Group_Name", "Test_Name", "TestStatus_Code", "TestResult_Text", "TestStarted_Date", "TestEnded_Date") VALUES
                (1, 1, 'Unit', 'T1', 'P', NULL, now(), now()), (1, 2, 'Unit', 'T2', 'F', 'boom', now(), now());
            INSERT INTO "ExecutionLogScopes" ("Execution_Id", "Scope_Sequence", "Start_Date") VALUES (1, 1, now()), (2, 1, now());
            INSERT INTO "ExecutionLogEntries" ("Execution_Id", "LogEntry_Sequence", "Scope_Sequence", "LogEntry_Level", "LogEntry_Date") VALUES (1, 1, 1, 0, now()), (1, 2, 1, 0, now()), (2, 1, 1, 0, now());
            INSERT INTO "BuildArtifacts" ("Build_Id", "Artifact_Name", "Created_Date") VALUES (1, 'Web', now()), (4, 'Lib', now());
            INSERT INTO "BuildOutputs" ("Execution_Id", "Output_Sequence", "OutputType_Code", "Output_Bytes") VALUES (1, 1, 'T', '\x41'), (1, 2, 'H', '\x42');
            """);
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public async Task BuildsAreFoundFilteredAndEdited()
    {
        // A build is found by application, release number and build number. A null release finds
        // build 3, which sits outside any release.
        Assert.Equal(1, DB.Builds_GetBuild(1, "1.0", "1").Build_Id);
        Assert.Equal(3, DB.Builds_GetBuild(1, null, "1").Build_Id);
        // Builds in release 1.0 come newest first: 2, then 1.
        Assert.Equal([2, 1], DB.Builds_GetBuilds(1, "1.0").Select(b => b.Build_Id));
        // Build 2 is left out by the Active filter, and builds from both applications come back in
        // descending id order.
        Assert.Equal([4, 3, 1], (await new DB.Context().Builds_GetBuildsAsync(null, null, "Active", null)).Select(b => b.Build_Id));
        // Only one row is asked for, so application 1's highest build, 3, is the only one
        // returned.
        Assert.Equal([3], DB.Builds_GetBuilds(1, count: 1).Select(b => b.Build_Id));
        // Build 1, the one with promotions, is returned as the deployed build before build 3.
        Assert.Equal(1, DB.Builds_GetPreviousDeployedBuild(3).Build_Id);

        // Moved into the release without a pipeline of its own, build 3 takes the release's.
        using (var context = new DB.Context())
        {
            await context.Builds_UpdateBuildAsync(3, "3", 1, null);
            // The commit hash is raw bytes, and the hash lookup below matches on the same bytes.
            await context.Builds_SetGitInfoAsync(3, "repo", "main", [0xab, 0xcd]);
            await context.Builds_SetCIInfoAsync(3, "ci", "77");
        }
        var build = await DB.Builds_GetBuildByIdAsync(3);
        Assert.Equal(("1.0", "Rel", "repo", "main", "ci", "77"), (build.Release_Number, build.Pipeline_Name, build.GitRepository_Name, build.GitBranch_Name, build.CIProject_Name, build.CIBuild_Id));
        Assert.Equal([3], (await DB.Builds_GetBuildsWithGitInfoAsync(1, "repo", hash: [0xab, 0xcd], rowCount: 1)).Select(b => b.Build_Id));
        // No build has branch dev, so the result is empty.
        Assert.Empty(DB.Builds_GetBuildsWithGitInfo(1, "repo", "dev"));

        // Release 1 already holds a build numbered "2" (build 2), so renumbering build 3 to it
        // breaks uniqueness.
        var duplicate = Assert.Throws<PostgresException>(() => DB.Builds_UpdateBuild(3, "2", 1, null));
        Assert.Equal(PostgresErrorCodes.UniqueViolation, duplicate.SqlState);

        // A null note id creates a note, numbered 1 and then 2 for build 1. Passing 1 updates the
        // first note.
        DB.Builds_CreateOrUpdateBuildNote(1, "first", null);
        DB.Builds_CreateOrUpdateBuildNote(1, "second", null);
        DB.Builds_CreateOrUpdateBuildNote(1, "changed", 1);
        DB.Builds_DeleteBuildNote(1, 2);
        Assert.Equal("changed", DB.Builds_GetBuildNote(1, 1).Notes_Text);
        Assert.Null(DB.Builds_GetBuildNote(1, 2));

        // Deploying build 1 also marks its release deployed, as the raw read of Releases shows.
        await new DB.Context().Builds_DeployBuildAsync(1);
        Assert.Equal("Deployed", DB.Builds_GetBuildById(1).BuildStatus_Name);
        Assert.Equal("Deployed", await this.db.ScalarAsync("SELECT \"ReleaseStatus_Name\" FROM \"Releases\" WHERE \"Release_Id\" = 1"));
    }

    [Fact]
    public async Task DateTimeBasedBuildsCreatedInOneSecondEachGetANumber()
    {
        // Build ids restart at 5, past the seeded ids 1 to 4, so the new rows don't collide with
        // them.
        await this.db.ExecuteAsync("""UPDATE "Applications" SET "BuildNumber_Scheme_Name" = 'DateTimeBased' WHERE "Application_Id" = 2; ALTER TABLE "Builds" ALTER "Build_Id" RESTART WITH 5""");
        using var context = new DB.Context();
        await context.BeginTransactionAsync(); // one transaction: both are created at the same now()
        int first = await context.Builds_CreateBuildAsync(2, null, null, null, "Admin"), second = await context.Builds_CreateBuildAsync(2, null, null, null, "Admin");
        await context.CommitTransactionAsync();

        var numbers = DB.Builds_GetBuilds(2).Where(b => b.Build_Id == first || b.Build_Id == second).Select(b => b.Build_Number).Distinct();
        // Both numbers survive Distinct and match fourteen digits beginning with 20, so builds
        // created at the same instant still get different numbers.
        Assert.Equal(2, numbers.Count(n => System.Text.RegularExpressions.Regex.IsMatch(n, "^20[0-9]{12}$")));
    }

    [Fact]
    public async Task ExecutionsPromotionsAndTestResultsAreReadAndFiltered()
    {
        var context = new DB.Context();
        // Both executions of build 1 come back newest first: 2, then 1.
        Assert.Equal([2, 1], DB.Builds_GetStageTargetExecutions(1, "1.0", "1", buildId: 1).Select(e => e.Execution_Id));
        // The status filter "W" matches only execution 1, the one that finished with a warning.
        Assert.Equal([1], DB.Builds_GetStageTargetExecutions(applicationId: 1, releaseNumber: null, buildNumber: null, environmentId: 1, stageName: null, count: 5, status: "W").Select(e => e.Execution_Id));
        // Only execution 2 is still running.
        Assert.Equal([2], (await context.Builds_GetExecutionsInProgressAsync()).Select(e => e.Execution_Id));
        // Only the finished execution 1 counts as a recent deployment.
        Assert.Equal([1], (await context.Builds_GetRecentDeploymentsAsync(10)).Select(e => e.Execution_Id));
        Assert.Equal("Testing", (await DB.Builds_GetPipelineStageTargetExecutionAsync(2)).PipelineStage_Name);

        // A reason is given only for promotion 2, so only it gets a StatusOverridden_Date and
        // reason text.
        DB.Builds_CompletePromotion(2, "Completed", "by hand");
        await context.Builds_CompletePromotionAsync(1, "Failed");
        var promotions = await context.Builds_GetPromotionsAsync(1);
        // Promotions come back in id order: 1 (now Failed, no reason) and then 2.
        Assert.Equal([("Failed", null), ("Completed", "by hand")], promotions.Select(p => (p.PromotionStatus_Name, p.StatusOverriddenReason_Text)));
        Assert.NotNull(DB.Builds_GetPromotion(2).StatusOverridden_Date);

        var group = Assert.Single(await DB.BuildTestResults_GetTestGroupResultsForApplicationAsync(1, "1.0", null, "Unit", 25));
        // The seeded tests of build 1 give 1 passed and 1 failed, out of 2 in total.
        Assert.Equal((1, 1, 2, 1), (group.Passed_Tests, group.Failed_Tests, group.Total_Tests, group.Build_Id));
        // Application 2 has no test results.
        Assert.Empty(await DB.BuildTestResults_GetTestGroupResultsForApplicationAsync(2, null));
        Assert.Equal(["Unit"], DB.BuildTestResults_GetAllGroups().Select(g => g.Group_Name));
        Assert.Equal(["T1", "T2"], DB.BuildTestResults_GetTestResults(1, "Unit").Select(t => t.Test_Name));
        // Test sequence 2 is T2, whose result text was seeded as "boom".
        Assert.Equal("boom", DB.BuildTestResults_GetTestLog(1, "Unit", 2).Single().TestResult_Text);
        // T2 failed, so the F filter finds it and the P filter below finds nothing.
        Assert.Single(DB.BuildTestResults_GetTestHistory(testName: "T2", groupName: null, applicationId: 1, statusCode: "F", limit: 25));
        Assert.Empty(DB.BuildTestResults_GetTestHistory(testName: "T2", groupName: null, applicationId: 1, statusCode: "P", limit: 25));
    }

    [Fact]
    public async Task AttachmentsAreAddedOnceAndPurgesTakeWhatHangsOffTheBuild()
    {
        Assert.Equal(["Lib", "Web"], DB.Artifacts_GetArtifacts().Select(a => a.Artifact_Name).Order());
        // Filtered to application 1 and release 1.0, only build 1's artifact is left.
        Assert.Equal([1], DB.Artifacts_GetArtifacts(1, "1.0", null, rowsCount: 25).Select(a => a.Build_Id));
        Assert.NotNull(await DB.Artifacts_GetArtifactByBuildIdAsync(1, "Web"));
        Assert.Equal("H", DB.BuildOutputs_GetOutput(1, 2).OutputType_Code);

        await DB.Packages_CreatePackageAsync("pkg", "feed", "1.0.0", 1, "N");
        // The same package name, feed and version on the same build is a duplicate.
        Assert.Equal(PostgresErrorCodes.UniqueViolation, (await Assert.ThrowsAsync<PostgresException>(() => DB.Packages_CreatePackageAsync("pkg", "feed", "1.0.0", 1, "N"))).SqlState);
        await DB.Containers_CreateContainerAsync("repo", "docker", "v1", 1, "sha256:1");
        // The same container on build 4 is allowed, but repeating it on build 1 below breaks
        // uniqueness.
        await DB.Containers_CreateContainerAsync("repo", "docker", "v1", 4, "sha256:1");
        Assert.Equal(PostgresErrorCodes.UniqueViolation, (await Assert.ThrowsAsync<PostgresException>(() => DB.Containers_CreateContainerAsync("repo", "docker", "v1", 1, null))).SqlState);
        // The application filter keeps only build 1's container, which belongs to application 1.
        Assert.Equal([1], DB.Containers_GetContainers(ApplicationId: 1).Select(c => c.Build_Id));
        DB.Containers_DeleteContainer(DB.Containers_GetContainers(ApplicationId: 2).Single().Container_Id);
        Assert.Single(DB.Containers_GetContainers());

        // Only the finished execution's logs go; the running one keeps its own.
        Assert.Equal(2, await new DB.Context().Builds_PurgeExecutionLogsAsync(1, 1, null, null, null));
        // The purge deleted execution 1's two log entries; execution 2's one entry remains.
        Assert.Equal(1L, await this.db.ScalarAsync("SELECT count(*) FROM \"ExecutionLogEntries\""));

        // Purging build 1 removes its row along with the executions, test results, outputs,
        // packages and containers counted below.
        DB.Builds_PurgeBuildData(1);
        Assert.Null(DB.Builds_GetBuildById(1));
        Assert.Equal(0L, await this.db.ScalarAsync(
            "SELECT (SELECT count(*) FROM \"Executions\") + (SELECT count(*) FROM \"BuildTestResults\") + (SELECT count(*) FROM \"BuildOutputs\") + (SELECT count(*) FROM \"BuildPackages\") + (SELECT count(*) FROM \"BuildContainers\")"));
        // The purge removed build 1's artifact; build 4's "Lib" remains.
        Assert.Equal(["Lib"], DB.Artifacts_GetArtifacts().Select(a => a.Artifact_Name));
    }
}
