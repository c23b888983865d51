/*
 * Exercises the models that release, pipeline and build pages edit. The first class works on
 * objects alone: pre- and post-deployment steps written and parsed back, stages and targets moved,
 * template validation, and a build's configuration and commit read from their columns. The second
 * class gives each test a fresh database holding one application. It migrates release templates
 * into the pipeline they name, and creates releases with variables, target dates and deployables
 * through the API routines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;

using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Serialization;
using Xunit;
using ApplicationId = Privobex.BuildMaster.ApplicationId;
using Releases = Privobex.BuildMaster.API.Releases;

namespace BuildMaster.Core.Tests.Models;

/// <summary>What the release, pipeline and build pages change: steps, order, templates, deployables, a build's settings.</summary>
public class ReleaseAndPipelineEditingTests
{
    [Fact]
    public void PrePostStepsReadBackInTheFormTheyWereWrittenIn()
    {
        // Each step kind is turned into script text and parsed back. The parse must return the
        // same subclass with the same fields, including the quotes inside the body.
        var email = Assert.IsType<SendEmailStep>(PrePostScript.Parse(new SendEmailStep("ops@example.test", "Deployed", "Build \"7\" is out").ToPreDeploymentStep()));
        Assert.Equal(("ops@example.test", "Deployed", "Build \"7\" is out"), (email.To, email.Subject, email.Body));
        var variable = Assert.IsType<SetVariableStep>(PrePostScript.Parse(new SetVariableStep("Color", "blue").ToPreDeploymentStep()));
        Assert.Equal(("Color", "blue"), (variable.Name, variable.Value));
        Assert.Equal("Get-ChildItem", Assert.IsType<PsExecStep>(PrePostScript.Parse(new PsExecStep("Get-ChildItem").ToPreDeploymentStep())).PsScript);

        // Text in none of the forms (two statements, an unknown operation) stays custom OtterScript, as typed.
        const string custom = "Log-Information a;\nLog-Information b;";
        Assert.Equal(custom, Assert.IsType<CustomOtterScriptStep>(PrePostScript.Parse(custom)).OtterScript);
        // An email call missing its other arguments does not match the email form, so it falls
        // back to custom text.
        Assert.IsType<CustomOtterScriptStep>(PrePostScript.Parse("Send-Email(To: x);"));

        // runOnFailure sets RunOnFail on the post-deployment step, and its script still parses as
        // the same step kind.
        var post = new PsExecStep("exit 1").ToPostDeploymentStep(runOnFailure: true);
        Assert.True(post.RunOnFail);
        Assert.IsType<PsExecStep>(PrePostScript.Parse(post.Script));
    }

    [Fact]
    public void StagesAndTargetsMoveToThePositionChosen()
    {
        var pipeline = new Pipeline { Stages = { new() { Name = "A" }, new() { Name = "B" }, new() { Name = "C" } } };
        // Moving C to index 0 shifts A and B down one place. An index past the end, such as 10,
        // puts the stage last instead of throwing.
        pipeline.ResequenceStage(pipeline.Stages[2], 0);
        Assert.Equal(["C", "A", "B"], pipeline.Stages.Select(s => s.Name));
        pipeline.ResequenceStage(pipeline.Stages[0], 10);
        Assert.Equal(["A", "B", "C"], pipeline.Stages.Select(s => s.Name));

        var stage = pipeline.Stages[0];
        stage.Targets.AddRange([new() { ScriptId = "x" }, new() { ScriptId = "y" }]);
        pipeline.ResequenceTarget(stage, stage.Targets[1], 0);
        Assert.Equal(["y", "x"], stage.Targets.Select(t => t.ScriptId));
        // A target that is not in the stage's list is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => pipeline.ResequenceTarget(stage, new PipelineStageTarget(), 0));
    }

    [Fact]
    public void ReleaseTemplatesNeedAPipelineAndUniquelyNamedVariables()
    {
        var template = new ReleaseTemplate
        {
            TemplateVariables = [new() { Name = "Env" }, new() { Name = "env" }, new() { Name = "Pick", Type = VariableTemplateType.List }]
        };
        // Variable names are compared case-insensitively, so Env and env clash and the error names
        // the first spelling. A missing pipeline is an error, while a list variable with no values
        // is only a warning.
        var result = template.ValidateTemplate();
        Assert.Equal(["The template names no pipeline.", "The variable Env is defined more than once."], result.Errors);
        Assert.Equal(["The list variable Pick has no values to choose from."], result.Warnings);

        // A template that names a pipeline and has no variables yields neither errors nor
        // warnings.
        var valid = new ReleaseTemplate { Pipeline = "Rel" }.ValidateTemplate();
        Assert.True(valid.ValidNoWarnings);
    }

    [Fact]
    public void ABuildsSettingsAndCommitAreReadFromItsColumns()
    {
        // A new row has no commit and still yields a configuration object whose count is 0, even
        // with no XML stored.
        var build = new Privobex.BuildMaster.Data.Tables.Builds_Extended();
        Assert.Null(build.GitCommit);
        Assert.Equal(0, build.BuildConfiguration.PGLastCount);

        build.BuildConfiguration.PGProject = "Shop";
        build.BuildConfiguration.PGLastScan = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // The second row is built only from raw column values: the XML serialized from the first
        // row's configuration, and 20 bytes for the commit hash. Its properties must decode both.
        var stored = new Privobex.BuildMaster.Data.Tables.Builds_Extended { BuildConfiguration_Xml = build.BuildConfiguration.SerializeToPersistedObjectXml(), GitCommit_Hash = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray() };
        Assert.Equal(("Shop", build.BuildConfiguration.PGLastScan), (stored.BuildConfiguration.PGProject, stored.BuildConfiguration.PGLastScan));
        // The hash reads as lowercase hex with two digits per byte, so bytes 1 through 20 give 01,
        // 02 … 0a … 14.
        Assert.Equal("0102030405060708090a0b0c0d0e0f1011121314", stored.GitCommit.ToString());
    }
}

/// <summary>Release templates merged into pipelines, and releases created and given deployables, in a database.</summary>
[Collection("Database")]
public sealed class ReleaseTemplateMigrationTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();
    private ApplicationId app;

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
        ApplicationCache.Invalidate();
        RaftId.InvalidateCache();
        PipelineCache.InvalidateAll();
        // The caches are cleared both before and after the insert, so the new application is found
        // by everything the tests call.
        this.app = new ApplicationId(new DB.Context().Applications_CreateApplication("App", "MajorMinor", "Sequential").Value);
        ApplicationCache.Invalidate();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    /// <summary>
    /// Every template targets the pipeline named Rel, so all templates migrate into the same
    /// pipeline.
    /// </summary>
    private void WriteTemplate(string name, params TemplateVariable[] variables) =>
        RaftItems.WriteItem(RaftItemType.ReleaseTemplate, this.app, name, new ReleaseTemplate { Pipeline = "Rel", TemplateVariables = [.. variables] }.ToJson());

    /// <summary>
    /// Rel is read back from raft on each call, so assertions see what Migrate actually wrote.
    /// </summary>
    private Pipeline LoadPipeline() => Pipeline.LoadFromRaft(RaftItemId.Parse(RaftItemType.Pipeline, this.app, "Rel")).Pipeline;

    [Fact]
    public void TemplatesMergeIntoTheirPipelineUnlessTheirVariablesConflict()
    {
        RaftItems.WriteItem(RaftItemType.Pipeline, this.app, "Rel", new Pipeline { TemplateVariables = { new() { Name = "Env", Description = "where" } } }.ToJson());
        WriteTemplate("Hotfix", new TemplateVariable { Name = "Ticket" });
        WriteTemplate("Odd", new TemplateVariable { Name = "Env", Description = "elsewhere" });

        // The dry run counts both templates but migrates only Hotfix, into one pipeline. It warns
        // about Odd, whose Env differs from the pipeline's own, and leaves the pipeline unchanged.
        var dryRun = ReleaseTemplate.Migrate([this.app.Id], false, dryRun: true, deleteTemplates: true, force: false, log: null);
        Assert.Equal((2, 1, 1, true), (dryRun.TotalTemplates, dryRun.MigratedTemplates, dryRun.TargetedPipelines, dryRun.HasWarnings));
        Assert.Equal(["Env"], LoadPipeline().TemplateVariables.Select(v => v.Name));

        // The real run appends Ticket after the pipeline's own Env and marks it as a release
        // variable. Because deleteTemplates is set, it deletes only the template it migrated, so
        // Odd remains.
        var run = ReleaseTemplate.Migrate([this.app.Id], false, dryRun: false, deleteTemplates: true, force: false, log: null);
        Assert.Equal(1, run.MigratedTemplates);
        var merged = LoadPipeline().TemplateVariables;
        Assert.Equal(["Env", "Ticket"], merged.Select(v => v.Name));
        Assert.Equal(TemplateVariableUsage.Release, merged[1].Usage);
        Assert.Equal(["Odd"], RaftItems.GetItems(this.app, RaftItemType.ReleaseTemplate).Select(i => i.ItemName));

        // Forced, the conflicting template goes too, and the pipeline keeps its own Env.
        Assert.Equal(1, ReleaseTemplate.Migrate([this.app.Id], false, false, true, force: true, log: null).MigratedTemplates);
        Assert.Equal("where", LoadPipeline().TemplateVariables.Single(v => v.Name == "Env").Description);
        Assert.Empty(RaftItems.GetItems(this.app, RaftItemType.ReleaseTemplate));
    }

    [Fact]
    public void ReleasesAreCreatedWithVariablesAndDatesAndGivenTheirDeployables()
    {
        // Freeze has neither a start nor an end, so only Target is stored as a target date.
        var number = Releases.CreateRelease(this.app.Id, "Rel", "1.0", null, new Dictionary<string, string> { ["Ticket"] = "42" },
            new Dictionary<string, (DateTime?, DateTime?)> { ["Target"] = (new DateTime(2026, 3, 1), new DateTime(2026, 3, 2)), ["Freeze"] = (null, null) });
        var release = DB.Releases_GetReleaseSlim(this.app.Id, number);
        // Variable values are stored as bytes, so the value is decoded as UTF-8 before comparing.
        Assert.Equal("42", System.Text.Encoding.UTF8.GetString(DB.Variables_GetReleaseVariables(release.Release_Id).Single().Variable_Value));
        Assert.Equal(["Target"], DB.Releases_GetReleaseTargetDates(release.Release_Id).Select(d => d.Target_Name));

        int web = DB.Applications_CreateOrUpdateDeployable(this.app.Id, "Web").Value;
        int api = DB.Applications_CreateOrUpdateDeployable(this.app.Id, "Api").Value;
        Releases.UpdateReleaseDeployables(this.app.Id, number, [new(web, null, null), new(api, this.app.Id, "0.9"), new(web, null, null)]);
        var deployables = DB.Releases_GetReleaseDeployables(this.app.Id, release.Release_Id);
        Assert.Equal([("Api", "R", "0.9"), ("Web", "I", null)], deployables.Select(d => (d.Deployable_Name, d.InclusionType_Code, d.Referenced_Release_Number)));

        // An empty list removes every deployable. A release number that does not exist throws
        // ArgumentException.
        Releases.UpdateReleaseDeployables(this.app.Id, number, []);
        Assert.Empty(DB.Releases_GetReleaseDeployables(this.app.Id, release.Release_Id));
        Assert.Throws<ArgumentException>(() => Releases.UpdateReleaseDeployables(this.app.Id, "9.9", []));
    }
}
