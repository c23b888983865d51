/*
 * Writes pipelines for a new application into raft storage and reads them back through the item
 * store and the pipeline cache, including one that is not valid JSON and one in the global scope.
 * Before each test, InitializeAsync builds a fresh database from all scripts and then clears the
 * application, raft and pipeline caches, so nothing cached by an earlier test is served.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Xunit;

namespace BuildMaster.Core.Tests.Models;

[Collection("Database")]
public sealed class RaftItemsTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
        ApplicationCache.Invalidate();
        RaftId.InvalidateCache();
        PipelineCache.InvalidateAll();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public void PipelinesAreReadFromTheApplicationsAndTheGlobalScope()
    {
        var app = new ApplicationId(new DB.Context().Applications_CreateApplication("App", "MajorMinor", "Sequential").Value);
        // The cache is cleared again after the insert so that later lookups see the new
        // application.
        ApplicationCache.Invalidate();

        RaftItems.WriteItem(RaftItemType.Pipeline, app, "Release", new Pipeline { Stages = { new PipelineStage { Name = "Build" } } }.ToJson());
        RaftItems.WriteItem(RaftItemType.Pipeline, app, "global::Shared", new Pipeline().ToJson());
        // Text that is not JSON is still stored, and the cache reports it as existing but invalid,
        // with an error, rather than throwing.
        RaftItems.WriteItem(RaftItemType.Pipeline, app, "Broken", "{ not json");

        var release = Pipeline.LoadFromRaft(RaftItemId.Parse(RaftItemType.Pipeline, app, "Release"));
        Assert.True(release.Valid);
        Assert.Equal("Release", release.Pipeline.Name);
        Assert.Equal("Build", release.Pipeline.Stages.Single().Name);

        var broken = PipelineCache.GetPipeline(app, "Broken");
        Assert.True(broken.Exists);
        Assert.False(broken.Valid);
        Assert.NotNull(broken.Error);
        Assert.False(PipelineCache.GetPipeline(app, "Missing").Exists);

        // The accessible list holds the application's valid pipelines plus the global one in its
        // relative form, and leaves Broken out. GetItems lists only the application's own items,
        // Broken included, in no asserted order, so they are sorted first.
        Assert.Equal(["Release", "global::Shared"], PipelineCache.GetPipelinesAccessibleToApplication(app, false).Select(p => p.ToAppRelativeId(app)));
        Assert.Equal(["Broken", "Release"], RaftItems.GetItems(app, RaftItemType.Pipeline).Select(i => i.ItemName).OrderBy(n => n));

        RaftItems.DeleteItem(RaftItemId.Parse(RaftItemType.Pipeline, app, "Broken"));
        // Even with includeInvalid, only Release is left, so the delete reaches the cache.
        Assert.Equal(["Release"], PipelineCache.GetApplicationPipelines(app, includeInvalid: true).Select(p => p.Name));
    }
}
