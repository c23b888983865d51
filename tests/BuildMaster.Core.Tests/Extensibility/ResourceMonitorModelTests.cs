/*
 * Stores a git repository resource, its branch rows and a monitor with a trigger in a fresh
 * database, then rebuilds the monitor through ResourceMonitorModel and asks it for branch states.
 * The monitor's branch pattern keeps only the matching branch. The states it returns are written
 * back through DB.ResourceMonitors_UpdateStatesAsync and read again by resource id. The second
 * test gives TryCreate a row whose configuration names a type that does not load, and expects null
 * plus a logged message that names the monitor id.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.TableTypes;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.Data;
using Privobex.Extensibility.ResourceMonitors;
using Privobex.Extensions.Git;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.Core.Tests.Extensibility;

/// <summary>A stored git monitor reads back with its resource and trigger, reports the watched branches, and its recorded states read back.</summary>
[Collection("Database")]
public sealed class ResourceMonitorModelTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public async Task GitMonitorReportsWatchedBranchesAndRecordsThem()
    {
        // The resource's configuration is the serialized repository object. Its id links the
        // branch rows and the monitor below.
        int resourceId = DB.SecureResources_CreateOrUpdateSecureResource("repo", null, null, "R", new GenericGitRepository { RepositoryUrl = "https://git.example/repo.git" }.SerializeToPersistedObjectXml()).Value;
        // Two different 20-byte hashes, each one byte repeated, so the expected hex text is easy
        // to build.
        byte[] commit1 = Enumerable.Repeat((byte)0xab, 20).ToArray(), commit2 = Enumerable.Repeat((byte)0x01, 20).ToArray();
        // The states reported below match these stored rows: the kept branch and its hash are
        // those of the second row.
        DB.RemoteRepositories_UpdateRemoteRepository(resourceId, [
            new RemoteRepositoryBranchData { GitBranch_Name = "main", GitCommit_Hash = commit1, OpenPullRequest_Indicator = YNIndicator.No },
            new RemoteRepositoryBranchData { GitBranch_Name = "Release/1.0", GitCommit_Hash = commit2, OpenPullRequest_Indicator = YNIndicator.No }
        ]);
        var trigger = new ResourceMonitorTrigger { TriggerAction = TriggerAction.DoBuildInRelease, ReleaseMatching = ReleaseMatching.ByNumber, ReleaseMatchNumber = "1.*" };
        // The monitor and trigger are stored in serialized form and linked to resourceId, and only
        // the new monitor id is kept.
        int monitorId = (await DB.ResourceMonitors_CreateOrUpdateResourceMonitorAsync(
            new GitRepositoryMonitor { Branches = ["release/*"] }.SerializeToPersistedObjectXml(), trigger.SerializeToPersistedObjectXml(), null, resourceId, YNIndicator.No, null)).Value;

        var model = ResourceMonitorModel.Create(monitorId);
        Assert.IsType<GenericGitRepository>(model.Resource);
        Assert.Equal((TriggerAction.DoBuildInRelease, ReleaseMatching.ByNumber, "1.*"), (model.Trigger.TriggerAction, model.Trigger.ReleaseMatching, model.Trigger.ReleaseMatchNumber));
        // No states exist before the first update.
        Assert.Empty(model.States);

        var states = await model.Monitor.GetCurrentStatesAsync(new BuildMasterResourceMonitorContext(null, model));
        var state = Assert.Single(states);
        Assert.Equal(("Release/1.0", string.Concat(Enumerable.Repeat("01", 20))), (state.Key, ((GitBranchState)state.Value).Hash));

        // Each state is stored with its key as the scope name and the serialized state as its
        // configuration.
        await DB.ResourceMonitors_UpdateStatesAsync(monitorId, states.Select(s => new ResourceMonitorStateData { Scope_Name = s.Key, ResourceMonitorState_Configuration = s.Value.SerializeToPersistedObjectXml() }), null, null);
        var reread = Assert.Single(ResourceMonitorModel.GetResourceMonitors(resourceId));
        // The reread state is a new object from storage, so this check shows that states compare
        // by value after a serialize round trip.
        Assert.Equal(state.Value, reread.States["Release/1.0"]);
        Assert.Equal("GitBranch", reread.StateTypeDisplayName);
    }

    [Fact]
    public void UnreadableMonitorIsSkippedAndLogged()
    {
        var info = new Privobex.BuildMaster.Data.Tables.ResourceMonitors_Extended { ResourceMonitor_Id = 7, ResourceMonitor_Configuration = "<Nope.Monitor Assembly=\"Nope\" />" };
        var log = new Sink();
        // TryCreate returns null instead of throwing and reports through the sink, and the message
        // carries the monitor id 7.
        Assert.Null(ResourceMonitorModel.TryCreate(info, [], log));
        Assert.Contains("7", log.Last);
    }

    private sealed class Sink : Privobex.Diagnostics.ILogSink
    {
        public string Last { get; private set; }
        /// <summary>
        /// Keeps only the text of the most recent message.
        /// </summary>
        public void Log(Privobex.Diagnostics.IMessage message) => this.Last = message.Message;
    }
}
