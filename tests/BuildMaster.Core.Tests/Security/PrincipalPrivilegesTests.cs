using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Xunit;

namespace BuildMaster.Core.Tests.Security;

/// <summary>The effective privileges of a group or a special principal, tested as a user made of its name and groups (the effective privileges page).</summary>
[Collection("Database")]
public sealed class PrincipalPrivilegesTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public void AGroupTestedAsAPrincipalGetsItsOwnTasksOnly()
    {
        int view = DB.Security_CreateOrUpdateRole(null, "Viewer", null, $"{(int)BuildMasterSecuredTask.Builds_ViewBuild}");
        int deploy = DB.Security_CreateOrUpdateRole(null, "Deployer", null, $"{(int)BuildMasterSecuredTask.Builds_DeployBuild}");
        DB.Security_AddPrivilege(null, "Testers", "G", view, null, null, null, "G");
        DB.Security_AddPrivilege("tess", null, null, deploy, null, null, null, "G");
        var checker = new TaskChecker();

        Assert.Equal([BuildMasterSecuredTask.Builds_ViewBuild], checker.GetEffectivePrivileges(new BasicUserInfo("Testers", "Testers", groupNames: ["testers"]), null, null));
        Assert.Equal([BuildMasterSecuredTask.Builds_DeployBuild], checker.GetEffectivePrivileges(new BasicUserInfo("tess", null), null, null));
        Assert.Empty(checker.GetEffectivePrivileges(new BasicUserInfo("Anonymous", "Anonymous"), null, null));
    }
}
