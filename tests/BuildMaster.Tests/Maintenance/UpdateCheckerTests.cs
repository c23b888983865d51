/*
 * Tests the update checker against a local server that reports a chosen version. CheckAgainstAsync
 * starts that server on a free port and points the ProductUpdates URL at its /api/updates path. It
 * then runs the checker the given number of times and disposes the server on return.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BuildMaster.Core.Tests;
using Privobex;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Windows.ServiceApplication;
using ProductUpdateServerStandIn;
using Xunit;

namespace BuildMaster.Tests.Maintenance;

/// <summary>The update checker asks the product-update stand-in (ServiceUrls.ProductUpdates) for the current version.</summary>
[Collection("Database")]
public sealed class UpdateCheckerTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    private static async Task CheckAgainstAsync(Version served, int runs = 1)
    {
        await using var server = ProductUpdateServer.Create(served, "--urls", "http://127.0.0.1:0");
        await server.StartAsync();
        BuildMasterConfig.ServiceUrls.ProductUpdates = server.Urls.First() + "/api/updates";
        for (int i = 0; i < runs; i++)
            await new UpdateCheckerRunner().RunOnceAsync();
    }

    [Fact]
    public async Task ANewerVersionIsAnnouncedOnce()
    {
        var current = PrivobexLib.ApplicationVersion;
        // One major version ahead, with minor 0 and build 5.
        var newer = new Version(current.Major + 1, 0, 5);

        // Two runs against the same newer version still have to produce exactly one notification.
        await CheckAgainstAsync(newer, runs: 2);

        var notification = Assert.Single(DB.Notifications_GetNotifications(null, false));
        // The subject is made of "20", the major version, a dot and the build number; the minor is
        // left out.
        Assert.Equal($"BuildMaster 20{newer.Major}.5 is available", notification.Subject_Text);
        Assert.Equal(newer.ToString(), BuildMasterConfig.Updates.LatestVersion);
    }

    [Fact]
    public async Task TheRunningVersionRaisesNothing()
    {
        await CheckAgainstAsync(PrivobexLib.ApplicationVersion);

        Assert.Empty(DB.Notifications_GetNotifications(null, false));
        // Serving the running version records no latest version and raises no notification.
        Assert.Null(BuildMasterConfig.Updates.LatestVersion);
    }
}
