/*
 * Checks that infrastructure sync pulls environments and servers from another instance's
 * infrastructure API and imports them through a queued manual execution. The test writes the JSON
 * that the API serves and starts that API on a local port with a token. It stores the token as a
 * credential and adds a secure resource that points at the API's URL, then enables sync by naming
 * that resource. A Service runs the sync runner, the test waits for the queued execution, and the
 * imported infrastructure is compared. A second sync over unchanged data must queue nothing.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BuildMaster.Core.Tests;
using InfrastructureApiStandIn;
using Privobex;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Extensions.Credentials;
using Privobex.Extensions.SecureResources;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.Tests.Maintenance;

/// <summary>Infrastructure sync reads the other side's infrastructure API (a stand-in serving a file) and queues its import.</summary>
[Collection("Database")]
public sealed class InfrastructureSyncTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public async Task AnEnvironmentAndAServerComeOverFromTheOtherSide()
    {
        // as the other side's API writes it
        var file = Path.Combine(this.db.DataDirectory, "infrastructure.json");
        // One active server, web1, in the single environment Staging, with no roles.
        await File.WriteAllTextAsync(file, """{"servers":[{"name":"web1","active":true,"serverType":"local","environments":["Staging"],"roles":[]}],"environments":[{"name":"Staging","parentName":null}],"roles":[]}""");
        // Port 0 lets the OS choose a free port; the real address is read back from Urls. "secret"
        // must match the token stored in the credential below.
        await using var other = InfrastructureApi.Create(file, "secret", "--urls", "http://127.0.0.1:0");
        await other.StartAsync();

        DB.Credentials_CreateOrUpdateCredential("SyncKey", null, null, null, new TokenCredentials { Token = AH.CreateSecureString("secret") }.SerializeToPersistedObjectXml());
        // The secure resource "Other" points at the running API and uses the "SyncKey" credential
        // for its token.
        DB.SecureResources_CreateOrUpdateSecureResource("Other", null, null, null, new BuildMasterSecureResource { ServerUrl = other.Urls.First() }.SerializeToPersistedObjectXml(), "SyncKey");
        BuildMasterConfig.InfrastructureSync.SecureResourceName = "Other";
        BuildMasterConfig.InfrastructureSync.Enabled = true;

        // the runner queues the import and has the dispatcher (over the messenger) run it
        using (var service = await Service.StartAsync(this.db.DataDirectory, new InfrastructureSyncRunner()))
        {
            await service.RunOnceAsync("Infrastructure Sync", null);
            // Polls until the runner's queued import shows up as a manual execution.
            var executionId = await this.db.WaitForExecutionIdAsync("SELECT \"Execution_Id\" FROM \"ManualExecutions\"");
            // "S" is the status the import must end with for the checks below to be meaningful.
            Assert.Equal("S", (await Runner.WaitForExecutionAsync(executionId)).ExecutionStatus_Code);
        }

        var after = new AllInfrastructureJsonModel(DB.Infrastructure_GetInfrastructure());
        Assert.Equal(["Staging"], after.Environments.Select(e => e.Name));
        Assert.Equal(["Staging"], Assert.Single(after.Servers, s => s.Name == "web1").Environments);

        // nothing changed on the other side: no second import
        await new InfrastructureSyncRunner().RunOnceAsync();
        // Still one manual execution, meaning the unchanged data queued no second import.
        Assert.Equal(1L, await this.db.ScalarAsync("SELECT count(*) FROM \"ManualExecutions\""));
    }
}
