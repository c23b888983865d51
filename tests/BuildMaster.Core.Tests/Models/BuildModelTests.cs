/*
 * Exercises the build lifecycle through BuildModel against a pipeline stored as a raft item. Setup
 * inserts an application and a release bound to pipeline Rel, then writes a three-stage pipeline
 * whose middle stage requires one named user's approval. It also resets the caches and the user
 * context, so the model rereads them. The tests create builds and, after each database change,
 * construct a new BuildModel from the build id, so assertions run on freshly loaded state.
 * DisposeAsync clears the current user before dropping the database so the static user context
 * does not carry into other tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Xunit;
using static BuildMaster.Core.Tests.Models.CalendarTests;

namespace BuildMaster.Core.Tests.Models;

[Collection("Database")]
public sealed class BuildModelTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
        // These caches are process-wide, so they are cleared to drop entries left by earlier
        // tests' databases.
        ApplicationCache.Invalidate();
        RaftId.InvalidateCache();
        PipelineCache.InvalidateAll();
        UserContext.InvalidateCache();
        // Fixed ids of 1 for the application and the release, which the build calls below pass
        // directly.
        await this.db.ExecuteAsync(
            """
            INSERT INTO "Applications" ("Application_Id", "Application_Name") VALUES (1, 'App');
            INSERT INTO "Releases" ("Release_Id", "Application_Id", "Release_Number", "Release_Sequence", "Pipeline_Name") VALUES (1, 1, '1.0', 1, 'Rel');
            """);
        var pipeline = new Pipeline { Stages = { new PipelineStage { Name = "Integration" }, new PipelineStage { Name = "Testing" }, new PipelineStage { Name = "Production" } } };
        // The Testing stage gate needs one manual approval from the named user.
        pipeline.Stages[1].Gate.UserApprovals.Add(new UserApproval { Name = "carol" });
        RaftItems.WriteItem(RaftItemType.Pipeline, 1, "Rel", pipeline.ToJson());
    }

    public async Task DisposeAsync()
    {
        UserContext.Current = null;
        await this.db.DisposeAsync();
    }

    [Fact]
    public async Task PromotionsFollowTheStagesAndTheirGatesAndClearTheSchedule()
    {
        UserContext.Current = new UserContext(new TestUser("alice"));
        // The first build in the release is expected to be numbered 1 and to take the release's
        // pipeline, with X supplied as a build variable.
        var model = await BuildModel.CreateBuildAsync(1, "1.0", null, null, new Dictionary<string, string> { ["X"] = "1" }, null);
        Assert.Equal("1", model.Build.Build_Number);
        Assert.Equal("Rel", model.Build.Pipeline_Name);

        // Skipping Integration is refused, and the reason names the stage that was skipped.
        var skip = await model.CanPromoteAsync("Testing");
        Assert.False(skip);
        Assert.Contains("Integration", skip.FailureReason);

        // Schedules a promotion so the test can check that promoting the build clears it.
        DB.Promotions_SchedulePromotion(model.BuildId, "Integration", DateTime.UtcNow.AddDays(1));
        var promotionId = await model.PromoteBuildAsync("Integration");
        // MaxValue as the cutoff returns every scheduled promotion.
        Assert.DoesNotContain(await DB.Promotions_GetScheduledAsync(DateTime.MaxValue), s => s.Build_Id == model.BuildId);
        await model.DeployBuildAsync(promotionId, new Dictionary<string, string> { ["V"] = "2" });
        // Deploying records exactly one stage execution, tied to the promotion.
        Assert.Equal(promotionId, Assert.Single(new BuildModel(model.BuildId).StageExecutions).Promotion_Id);
        // While the Integration promotion is not completed, Testing is still blocked on it.
        Assert.Contains("Integration", (await new BuildModel(model.BuildId).CanPromoteAsync("Testing")).FailureReason);
        DB.Builds_CompletePromotion(promotionId, "Completed");

        model = new BuildModel(model.BuildId);
        var stage = model.Pipeline.TryGetStage("Testing");
        var gated = await model.CanPromoteAsync("Testing");
        // The reason reports zero of the one required approvals received.
        Assert.Contains("0/1", gated.FailureReason);
        await Assert.ThrowsAsync<InvalidOperationException>(() => model.PromoteBuildAsync("Testing"));
        var approval = Assert.Single(model.GetManualApprovalStatus(stage));
        // Only the approver named in the gate may approve; the user who created the build may not.
        Assert.True(approval.CanApprove(new TestUser("carol")));
        Assert.False(approval.CanApprove(new TestUser("alice")));

        // Adds the approval through the data layer, reusing the requirement description so it
        // matches the gate's requirement.
        DB.Promotions_AddApproval(model.BuildId, "Testing", 0, "MW", "carol", approval.RequirementDescription, null);
        model = new BuildModel(model.BuildId);
        Assert.True(await model.CanPromoteAsync("Testing"));
        Assert.Equal(1, (await model.GetApprovalStatusAsync(stage)).ManualApprovalsReceivedCount);

        await BuildModel.RejectAsync(model.Build, "bad");
        // A rejected build cannot be promoted even though the gate is now met.
        Assert.Contains("rejected", (await new BuildModel(model.BuildId).CanPromoteAsync("Testing")).FailureReason);
    }

    [Fact]
    public async Task RequiredVariableValueGateIsMetOnlyWhenTheVariableHasThatValue()
    {
        UserContext.Current = new UserContext(new TestUser("alice"));
        var pipeline = new Pipeline { Stages = { new PipelineStage { Name = "Integration" } } };
        // An automated check that requires variable QAReady to equal yes.
        pipeline.Stages[0].Gate.AutomatedChecks.Variables = "$QAReady=yes";
        RaftItems.WriteItem(RaftItemType.Pipeline, 1, "Rel", pipeline.ToJson());
        // The build variable starts as no, so the check must fail.
        var model = await BuildModel.CreateBuildAsync(1, "1.0", null, null, new Dictionary<string, string> { ["QAReady"] = "no" }, null);

        Assert.Contains("$QAReady must be yes", (await model.CanPromoteAsync("Integration")).FailureReason);

        // Updating the build variable to yes satisfies the check once the model is reloaded.
        DB.Variables_CreateOrUpdateBuildVariable(model.BuildId, "QAReady", "S", System.Text.Encoding.UTF8.GetBytes("yes"));
        Assert.True(await new BuildModel(model.BuildId).CanPromoteAsync("Integration"));
    }

    [Fact]
    public async Task BuildsAreNumberedInSequenceAndNotesListed()
    {
        // Ad hoc builds are numbered in sequence per application, starting at 1, and have no
        // pipeline.
        var first = await BuildModel.CreateAdHocBuildAsync(1, null, null, null);
        var second = await BuildModel.CreateAdHocBuildAsync(1, null, null, null);
        Assert.Equal(["1", "2"], new[] { first, second }.Select(b => b.Build.Build_Number));
        Assert.Null(first.Build.Pipeline_Name);
        // Asking for build number 2 again collides with the existing build and throws.
        await Assert.ThrowsAnyAsync<Exception>(() => BuildModel.CreateAdHocBuildAsync(1, "2", null, null));

        DB.Builds_CreateOrUpdateBuildNote(first.BuildId, "a", null);
        DB.Builds_CreateOrUpdateBuildNote(first.BuildId, "b", null);
        // Passing sequence 1 updates note a instead of adding a note, so only two notes exist and
        // only the first has differing created and modified dates.
        DB.Builds_CreateOrUpdateBuildNote(first.BuildId, "a2", 1);
        var notes = new BuildModel(first.BuildId).BuildNotes.Cast<INoteData>().ToList();
        Assert.Equal([1, 2], notes.Select(n => n.Sequence));
        Assert.NotEqual(notes[0].CreatedOn_Date, notes[0].ModifiedOn_Date);
        Assert.Equal(notes[1].CreatedOn_Date, notes[1].ModifiedOn_Date);

        // The release note is attached to the first build and is expected to report that build's
        // number and application.
        DB.Releases_CreateOrUpdateReleaseNote(1, "r", first.BuildId, null);
        var releaseNote = Assert.Single(new ReleaseModel(1).ReleaseNotes);
        Assert.Equal(("1", 1), (releaseNote.Build_Number, releaseNote.Application_Id));
    }
}
