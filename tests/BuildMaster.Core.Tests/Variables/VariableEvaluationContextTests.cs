using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Variables;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Extensions.Credentials;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.Core.Tests.Variables;

[Collection("Database")]
public sealed class VariableEvaluationContextTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
        ApplicationCache.Invalidate();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public async Task GivenVariablesComeBeforeConfigurationAndTheSigilMustMatch()
    {
        DB.Variables_CreateOrUpdateVariable("Target", "S", Encoding.UTF8.GetBytes("web1"));
        DB.Variables_CreateOrUpdateVariable("Port", "S", Encoding.UTF8.GetBytes("80"));
        var context = new BuildMasterVariableEvaluationContext(new SimpleBuildMasterContext(), [new BuildMasterVariable("Port", "8080", BuildMasterVariableScope.Instance, false)]);

        Assert.Equal("http://web1:8080/", (await ProcessedString.Parse("http://$Target:$Port/").EvaluateValueAsync(context)).AsString());
        Assert.Null(context.TryGetVariableValue(new RuntimeVariableName("Target", RuntimeValueType.Vector)));
    }

    [Fact]
    public async Task FunctionsOfALoadedExtensionTakeTheirArgumentsAndAnUnknownOneFailsWithTheEnginesMessage()
    {
        // this test assembly, copied under another name, stands as the extension with the function
        var folder = Directory.CreateDirectory(Path.Combine(this.db.DataDirectory, "Extensions")).FullName;
        File.Copy(typeof(RepeatFunction).Assembly.Location, Path.Combine(folder, "FunctionTests.dll"));
        ExtensionsManager.SetEnvironmentConfiguration(folder, null, null);
        await ExtensionsManager.WaitForInitializationAsync();
        var context = new BuildMasterVariableEvaluationContext(new SimpleBuildMasterContext());

        Assert.Equal("@(ab, ab, ab)", (await ProcessedString.Parse("@Repeat(ab, 3)").EvaluateValueAsync(context)).AsString());
        Assert.Equal("@(ab, ab)", (await ProcessedString.Parse("@Repeat(ab)").EvaluateValueAsync(context)).AsString());
        var unknown = await Assert.ThrowsAsync<VariableEvaluationException>(() => ProcessedString.Parse("x $Repeat(ab)").EvaluateValueAsync(context).AsTask());
        Assert.Equal("Could not resolve function $Repeat.", unknown.Message);
    }

    [Fact]
    public async Task ApplicationNameFindsAnApplicationThatAnotherProcessMadeAfterTheCacheWasLoaded()
    {
        Assert.Empty(ApplicationCache.GetApplications());
        await this.db.ExecuteAsync("INSERT INTO \"Applications\" (\"Application_Id\", \"Application_Name\") VALUES (7, 'Made Elsewhere')");
        var context = new BuildMasterVariableEvaluationContext(new SimpleBuildMasterContext(applicationId: 7));

        Assert.Equal("Made Elsewhere", (await ProcessedString.Parse("$ApplicationName").EvaluateValueAsync(context)).AsString());
    }

    [Fact]
    public async Task CredentialPropertyReadsAnEncryptedPropertyOnlyWhereTheCredentialAllowsIt()
    {
        var xml = new UsernamePasswordCredentials { UserName = "deploy", Password = "s3cret".CreateSecureString() }.SerializeToPersistedObjectXml();
        DB.Credentials_CreateOrUpdateCredential("Open", null, null, "UsernamePassword", xml, true);
        DB.Credentials_CreateOrUpdateCredential("Closed", null, null, "UsernamePassword", xml, false);
        var context = new BuildMasterVariableEvaluationContext(new SimpleBuildMasterContext());

        Assert.Equal("deploy s3cret", (await ProcessedString.Parse("$CredentialProperty(Closed, UserName) $CredentialProperty(Open, Password)").EvaluateValueAsync(context)).AsString());
        var refused = await Assert.ThrowsAsync<VariableEvaluationException>(() => ProcessedString.Parse("$CredentialProperty(Closed, Password)").EvaluateValueAsync(context).AsTask());
        Assert.Contains("do not allow encrypted properties", refused.Message);
    }

    [Fact]
    public async Task TheDockerRunDefaultsAreTheBuildsRepositoryResourceAndItsNewestImageTagThere()
    {
        await this.db.ExecuteAsync("""
            INSERT INTO "Applications" ("Application_Id", "Application_Name") VALUES (1, 'App');
            INSERT INTO "Releases" ("Application_Id", "Release_Number", "Release_Sequence", "Pipeline_Name") VALUES (1, '1.0', 1, 'Rel');
            """);
        RaftItems.WriteItem(RaftItemType.Pipeline, 1, "Rel", new Pipeline { Stages = { new PipelineStage { Name = "Integration" } } }.ToJson());
        var build = await BuildModel.CreateBuildAsync(1, "1.0", null, null, null, null);
        var context = new BuildMasterVariableEvaluationContext(new SimpleBuildMasterContext(applicationId: 1, buildId: build.BuildId));
        new DB.Context().Builds_SetDockerInfo(build.BuildId, "shop");
        var untagged = await Assert.ThrowsAsync<VariableEvaluationException>(() => ProcessedString.Parse("$DockerTag").EvaluateValueAsync(context).AsTask());
        foreach (var (resource, tag) in new[] { ("shop", "1.0-pre.1"), ("shop", "1.0"), ("other", "latest") })
            await DB.Containers_CreateContainerAsync(resource, resource, tag, build.BuildId, null);

        Assert.Equal("shop:1.0", (await ProcessedString.Parse("$DockerRepositoryResource:$DockerTag").EvaluateValueAsync(context)).AsString());
        Assert.Contains("no Docker image tag", untagged.Message);
    }
}

/// <summary>Its text argument as many times as asked (twice when not asked).</summary>
[ScriptAlias("Repeat")]
public sealed class RepeatFunction : VectorVariableFunction
{
    [VariableFunctionParameter(0)]
    public string Text { get; set; }
    [VariableFunctionParameter(1, Optional = true)]
    public int Count { get; set; } = 2;

    protected override IEnumerable EvaluateVector(IVariableFunctionContext context) => Enumerable.Repeat(this.Text, this.Count);
}
