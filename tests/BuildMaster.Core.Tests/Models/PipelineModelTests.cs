/*
 * Checks model serialization without a database. A pipeline with stages, typed event listeners and
 * template variables must survive its JSON round trip, and a listener type outside the pipeline
 * events is refused. Variable values serialize as a bare string or an object depending on
 * sensitivity. Application configuration must persist through XML, and slug generation is checked.
 */
using System.Linq;
using Newtonsoft.Json;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Pipelines.Events;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.Core.Tests.Models;

public class PipelineModelTests
{
    [Fact]
    public void PipelineJsonKeepsListenerTypesStagesAndVariables()
    {
        var pipeline = new Pipeline
        {
            Name = "Release",
            Stages =
            {
                new PipelineStage { Name = "Build", Targets = { new PipelineStageTarget { ScriptId = "Build", DefaultServerContext = DefaultTargetServerContext.SpecificServersByName, ServerNames = ["localhost"] } } },
                new PipelineStage { Name = "Production", TargetExecutionMode = TargetExecutionMode.Parallel }
            },
            EventListeners = { new DeployReleaseEventListener { Event = PipelineEvent.PipelineComplete, Reject = true }, new SetVariableEventListener { Event = PipelineEvent.BeforeStageDeploy, Name = "x", Value = "1" } },
            TemplateVariables =
            {
                new TemplateVariable { Name = "Target", Type = VariableTemplateType.List, Usage = TemplateVariableUsage.Deploy, PipelineStageNames = ["Production"] },
                new TemplateVariable { Name = "Notes", Usage = TemplateVariableUsage.Release | TemplateVariableUsage.Build }
            }
        };

        // Every assertion below reads the deserialized copy, so each checked property must survive
        // the JSON round trip.
        var copy = Pipeline.CreateFromJson(pipeline.ToJson());

        // Listener concrete types come back from the type information in the JSON.
        Assert.IsType<DeployReleaseEventListener>(copy.EventListeners[0]);
        Assert.True(((DeployReleaseEventListener)copy.EventListeners[0]).Reject);
        Assert.Equal("x", Assert.IsType<SetVariableEventListener>(copy.EventListeners[1]).Name);
        // The list variable type comes back as the same instance, not a new object.
        Assert.Same(VariableTemplateType.List, copy.TemplateVariables[0].Type);
        // Stage lookup ignores case.
        Assert.Equal(TargetExecutionMode.Parallel, copy.TryGetStage("production").TargetExecutionMode);
        Assert.Equal("Production", copy.TryGetNextStage("Build").Name);
        // The last stage has no next stage.
        Assert.Null(copy.TryGetNextStage("Production"));
        // Deploy variables are filtered by usage and by their listed stages, and Target names only
        // Production.
        Assert.Equal(["Target"], copy.GetDeployVariables("Production").Select(v => v.Name));
        Assert.Empty(copy.GetDeployVariables("Build"));
        // Notes carries the Build flag among its combined usage flags.
        Assert.Equal(["Notes"], copy.GetBuildVariables().Select(v => v.Name));
    }

    [Fact]
    public void ListenerTypesOutsideThePipelineEventsAreRefused()
    {
        // A $type naming a type that is not a pipeline listener must be rejected during
        // deserialization.
        var json = "{\"EventListeners\":[{\"$type\":\"System.IO.FileInfo\"}]}";
        Assert.Throws<JsonSerializationException>(() => Pipeline.CreateFromJson(json));
    }

    [Fact]
    public void VariableValueJsonIsAStringUnlessSensitive()
    {
        // A non-sensitive value serializes to a bare JSON string.
        Assert.Equal("\"a\"", JsonConvert.SerializeObject(new VariableValueJsonModel("a")));
        // A sensitive value round-trips through its object form and compares equal afterward.
        var sensitive = JsonConvert.DeserializeObject<VariableValueJsonModel>(JsonConvert.SerializeObject(new VariableValueJsonModel("b", true)));
        Assert.Equal(new VariableValueJsonModel("b", true), sensitive);
    }

    [Fact]
    public void ApplicationConfigurationPersistsAndSlugsAreUrlSafe()
    {
        var config = ApplicationConfiguration.CreateDefaultNew();
        config.Sources = ApplicationSources.GitRepository | ApplicationSources.Docker;
        config.ArtifactStorageMode = ArtifactStorageMode.Database;
        config.Slug = "my-app";

        var copy = ApplicationConfiguration.TryCreate(config.SerializeToPersistedObjectXml());

        Assert.Equal(config.Sources, copy.Sources);
        // Target is never set, so the default General is expected after the round trip.
        Assert.Equal(ApplicationTarget.General, copy.Target);
        Assert.Equal(ArtifactStorageMode.Database, copy.ArtifactStorageMode);
        Assert.Equal("my-app", copy.Slug);
        // The input is trimmed and lowercased, space runs become single hyphens and parentheses
        // are dropped, which gives my-web-app-2.
        Assert.Equal("my-web-app-2", ApplicationConfiguration.GenerateSlug(" My Web  App (2) "));
    }
}
