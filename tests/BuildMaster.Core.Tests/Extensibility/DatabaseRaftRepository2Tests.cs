/*
 * Drives DatabaseRaftRepository2 on a fresh database. One repository, given only a raft id, sees
 * global items. Another with the same id plus an application id sees that application's items.
 * Each write of a name adds a version numbered from 1. Item listings give the latest version, and
 * version listings come newest first. The second test gives the repository a DB.Context with an
 * open transaction, so its writes are undone when that transaction rolls back.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.RaftRepositories;
using Privobex.Extensibility.RaftRepositories;
using Xunit;

namespace BuildMaster.Core.Tests.Extensibility;

/// <summary>The database raft: versions per write, scopes per application, rename, delete, and writes inside a caller's transaction.</summary>
[Collection("Database")]
public sealed class DatabaseRaftRepository2Tests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public async Task ItemsAreVersionedAndScopedByApplication()
    {
        // Only the new application's id is used, to scope the second repository.
        int appId = (await DB.Applications_CreateApplicationAsync("App1", "MajorMinorRevision", "Sequential")).Value;
        using var global = new DatabaseRaftRepository2(1);
        using var app = new DatabaseRaftRepository2(1, appId);

        // Two writes of Main give versions 1 and 2. Only the first records a modifying user.
        await global.WriteRaftItemAsync(RaftItemType.Pipeline, "Main", "v1", modifiedByUser: "Admin");
        await global.WriteRaftItemAsync(RaftItemType.Pipeline, "Main", "v2");
        // Written through the application-scoped repository, so it is absent from the global
        // listing and shows up only through the project-scoped view.
        await app.WriteRaftItemAsync(RaftItemType.Script, "build.ps1", "echo");

        // The global listing holds only Main, at its latest version 2, because build.ps1 belongs
        // to App1.
        var item = Assert.Single(await global.GetRaftItemsAsync().ToListAsync());
        Assert.Equal(("Main", "2", "v2"), (item.ItemName, item.ItemVersion, item.ReadAllText()));
        var versions = await global.GetRaftItemVersionsAsync(RaftItemType.Pipeline, "Main").ToListAsync();
        // Versions come back newest first, so versions[1] is version 1, whose text is v1.
        Assert.Equal(["2", "1"], versions.Select(v => v.ItemVersion));
        Assert.Equal(("v1", "Admin"), (versions[1].ReadAllText(), versions[1].ModifiedByUser));
        Assert.Equal(["App1"], await global.GetProjectsAsync(false).ToListAsync());
        // The project lookup ignores case, so app1 finds App1. The scoped view holds only the
        // script written through app.
        using (var scoped = await global.GetProjectScopedRaftRepositoryAsync("app1"))
            Assert.Equal("build.ps1", Assert.Single(await scoped.GetRaftItemsAsync().ToListAsync()).ItemName);

        // Deleting a version through the page's routine leaves the other.
        DB.Rafts_DeleteRaftItemVersion(((DatabaseRaftItem2)versions[1]).RaftItemId, 1);
        // After version 1 is deleted by the item's row id, only version 2 remains.
        Assert.Single(await global.GetRaftItemVersionsAsync(RaftItemType.Pipeline, "Main").ToListAsync());

        // Renaming keeps the versions; deleting hides the item, and writing it again brings it back.
        await global.RenameRaftItemAsync(RaftItemType.Pipeline, "Main", "Release");
        Assert.Equal("Release", Assert.Single(await global.GetRaftItemsAsync().ToListAsync()).ItemName);
        await global.DeleteRaftItemAsync(RaftItemType.Pipeline, "Release");
        // A deleted item is gone from both the item listing and the version listing.
        Assert.Empty(await global.GetRaftItemsAsync().ToListAsync());
        Assert.Empty(await global.GetRaftItemVersionsAsync(RaftItemType.Pipeline, "Release").ToListAsync());
        await global.WriteRaftItemAsync(RaftItemType.Pipeline, "Release", "v3");
        // Writing again after the delete carries on at 3 rather than starting over at 1.
        Assert.Equal("3", Assert.Single(await global.GetRaftItemsAsync().ToListAsync()).ItemVersion);
    }

    [Fact]
    public async Task WritesThroughTheContextRollBackWithIt()
    {
        using var context = new DB.Context();
        // The transaction is begun before the repository is given the context, so the repository's
        // writes fall inside it.
        context.BeginTransaction();
        using (var raft = new DatabaseRaftRepository2(1) { DbContext = context })
        {
            await raft.WriteRaftItemAsync(RaftItemType.Script, "a.ps1", "x");
            // Inside the transaction, the repository reads back its own uncommitted write.
            Assert.Single(await raft.GetRaftItemsAsync().ToListAsync());
        }
        context.RollbackTransaction();

        // A new repository without the context finds nothing after the rollback.
        using var after = new DatabaseRaftRepository2(1);
        Assert.Empty(await after.GetRaftItemsAsync().ToListAsync());
    }
}
