/*
 * Checks the data paths that the service's schedulers rely on. It covers the events raised when a
 * stage deployment starts and ends, the numbers given to new releases, and how syncing a CI
 * project stores builds that a resource monitor then reads. Each test starts from one application
 * with release 1.0, whose pipeline Rel has a single stage, Integration, and runs as a test user.
 * TestCIProject serves the CI builds from a static list and fails when that list is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Data;
using Privobex.Extensibility.CIServers;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ResourceMonitors;
using Privobex.Security;
using Privobex.Serialization;
using Xunit;
using static BuildMaster.Core.Tests.Models.CalendarTests;

namespace BuildMaster.Core.Tests.Schedulers;

/// <summary>What the service's schedulers rest on: deployment events, CI build sync and new release numbers.</summary>
[Collection("Database")]
public sealed class SchedulersCoreTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
        // The new database starts empty, so the cached applications, rafts, pipelines and users
        // are cleared rather than reused from an earlier test's database.
        ApplicationCache.Invalidate();
        RaftId.InvalidateCache();
        PipelineCache.InvalidateAll();
        UserContext.InvalidateCache();
        await this.db.ExecuteAsync(
            """
            INSERT INTO "Applications" ("Application_Id", "Application_Name") VALUES (1, 'App');
            INSERT INTO "Releases" ("Application_Id", "Release_Number", "Release_Sequence", "Pipeline_Name") VALUES (1, '1.0', 1, 'Rel');
            """);
        // The pipeline is written as a raft item named Rel for application 1, matching the
        // Pipeline_Name of release 1.0.
        RaftItems.WriteItem(RaftItemType.Pipeline, 1, "Rel", new Pipeline { Stages = { new PipelineStage { Name = "Integration" } } }.ToJson());
        // A current user is set for the build and deployment calls below; DisposeAsync clears it.
        UserContext.Current = new UserContext(new TestUser("alice"));
    }

    public async Task DisposeAsync()
    {
        UserContext.Current = null;
        await this.db.DisposeAsync();
    }

    [Fact]
    public async Task AStageDeploymentRaisesEventsWhenItStartsAndEnds()
    {
        var build = await BuildModel.CreateBuildAsync(1, "1.0", null, null, null, null);
        // The build is promoted to Integration, and that promotion is deployed, which gives the
        // execution id.
        var executionId = await build.DeployBuildAsync(await build.PromoteBuildAsync("Integration"));
        // Creating and deploying the build raises no event; the events come only when the
        // execution begins and completes.
        Assert.Empty(await DB.Events_GetEventOccurrencesAsync());

        await DB.Executions_BeginExecutionAsync(executionId);
        DB.Executions_CompleteExecution(executionId, "S");

        // The occurrences come newest first, so DeploymentEnded is listed before
        // DeploymentStarted.
        var occurrences = await DB.Events_GetEventOccurrencesAsync(1);
        Assert.Equal(["DeploymentEnded", "DeploymentStarted"], occurrences.Select(o => o.Event_Code));
        Assert.Equal("Deployment ended", occurrences[0].Event_Description);
        var details = (await DB.Events_GetEventOccurrenceAsync(occurrences[0].EventOccurence_Id)).EventOccurenceDetails.ToDictionary(d => d.Detail_Name, d => d.Detail_Value);
        // The details record the stage, release, build number, status code "S" and execution id,
        // all as strings.
        Assert.Equal(("Integration", "1.0", "1", "S", executionId.ToString()), (details["PipelineStage_Name"], details["Release_Number"], details["Build_Number"], details["ExecutionStatus_Code"], details["Execution_Id"]));
    }

    [Fact]
    public void NewReleasesTakeTheNextFreeNumberOfTheScheme()
    {
        // The next free number after 1.0 is 1.1, and the new release takes the pipeline Rel.
        Assert.Equal("1.1", Privobex.BuildMaster.API.Releases.CreateRelease(1, "Rel", "1.0"));
        Assert.Equal("Rel", DB.Releases_GetReleaseSlim(1, "1.1").Pipeline_Name);
        Assert.Equal("1.0.0", Privobex.BuildMaster.API.Releases.GetNextReleaseNumber(null, "MajorMinorRevision"));
        // With no previous number the scheme starts at 1.0.0; after 2.3.7 the minor part goes up
        // and the revision resets, which gives 2.4.0.
        Assert.Equal("2.4.0", Privobex.BuildMaster.API.Releases.GetNextReleaseNumber("2.3.7", "MajorMinorRevision"));
    }

    [Fact]
    public async Task CIProjectSyncRecordsBuildsAndTheMonitorReportsTheLatestOfEachScope()
    {
        var project = new TestCIProject { ProjectId = "p" };
        int resourceId = DB.SecureResources_CreateOrUpdateSecureResource("ci", null, 1, "R", project.SerializeToPersistedObjectXml()).Value;
        // main has build 7, which succeeded a minute ago, and build 8, which is running now; dev
        // has only build 3, from a day ago.
        TestCIProject.Builds = [new("7", "7", "main", null, DateTime.UtcNow.AddMinutes(-1), "SUCCESS"), new("8", "8", "main", null, DateTime.UtcNow, "RUNNING"), new("3", "3", "dev", null, DateTime.UtcNow.AddDays(-1), "FAILED")];
        await CIProjectMonitor.SyncCIProjectAsync(project, DB.SecureResources_GetSecureResource(resourceId), null, default);

        int monitorId = (await DB.ResourceMonitors_CreateOrUpdateResourceMonitorAsync(new CIProjectMonitor().SerializeToPersistedObjectXml(), new ResourceMonitorTrigger().SerializeToPersistedObjectXml(), 1, resourceId, YNIndicator.No, null)).Value;
        var model = ResourceMonitorModel.Create(monitorId);
        var states = await model.Monitor.GetCurrentStatesAsync(new BuildMasterResourceMonitorContext(null, model));
        // The monitor reports the newest build of each scope. For main that is 8, even though it
        // is still running, and for dev it is 3.
        Assert.Equal([("dev", "3"), ("main", "8")], states.OrderBy(s => s.Key).Select(s => (s.Key, ((CILatestBuildState)s.Value).BuildId)));
        Assert.NotNull(((CIProject)model.Resource).LastSync);

        // A null list makes GetBuildsAsync throw. The sync then records LastSyncError on the
        // resource and keeps the three builds stored before.
        TestCIProject.Builds = null;
        await CIProjectMonitor.SyncCIProjectAsync(project, DB.SecureResources_GetSecureResource(resourceId), null, default);
        Assert.NotNull(((CIProject)DB.SecureResources_GetSecureResource(resourceId).Resource).LastSyncError);
        Assert.Equal(3, (await DB.CIServerBuilds_GetBuildsAsync(resourceId, null)).Count);
    }

    public sealed class TestCIProject : CIProject
    {
        /// <summary>
        /// The list is static, so every TestCIProject instance, including those deserialized from
        /// the resource, serves the same builds.
        /// </summary>
        public static List<CIBuildInfo> Builds;

        public override async IAsyncEnumerable<CIBuildInfo> GetBuildsAsync(ICredentialResolutionContext context, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // Yielding first makes the enumeration asynchronous before it either returns a build
            // or throws.
            await Task.Yield();
            foreach (var b in Builds ?? throw new InvalidOperationException("The CI server is down."))
                yield return b;
        }

        public override IAsyncEnumerable<string> GetScopesAsync(ICredentialResolutionContext context, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override IAsyncEnumerable<KeyValuePair<string, string>> GetBuildVariablesAsync(string buildId, ICredentialResolutionContext context, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public override IAsyncEnumerable<string> GetBuildArtifactsAsync(string buildId, ICredentialResolutionContext context, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
