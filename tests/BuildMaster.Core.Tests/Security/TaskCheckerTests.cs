using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Xunit;

namespace BuildMaster.Core.Tests.Security;

/// <summary>How privileges of users and groups, scoped to applications and environments, grant or deny tasks.</summary>
[Collection("Database")]
public sealed class TaskCheckerTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public async Task GrantsApplyByPrincipalAndScopeAndDenialsOutweighThem()
    {
        int deploy = DB.Security_CreateOrUpdateRole(null, "Deployer", null, $"{(int)BuildMasterSecuredTask.Builds_DeployBuild}");
        int app = (int)await this.db.ScalarAsync("""INSERT INTO "Applications" ("Application_Name") VALUES ('Shop') RETURNING "Application_Id" """);
        int prod = (int)await this.db.ScalarAsync("""INSERT INTO "Environments" ("Environment_Name") VALUES ('Prod') RETURNING "Environment_Id" """);
        DB.Users_CreateOrUpdateUser("ann", null, null, "<groups><group>Developers</group></groups>");
        DB.Users_CreateOrUpdateUser("bob", null, null, null);
        DB.Security_AddPrivilege(null, "Developers", "G", deploy, null, app, null, "G");
        DB.Security_AddPrivilege("ann", null, null, deploy, null, app, prod, "D");

        var checker = new TaskChecker();
        var ann = BuiltInDirectory.GetUser("ann");
        var task = BuildMasterSecuredTask.Builds_DeployBuild;

        // through her group, in the application only
        Assert.True(checker.CanPerformTask(ann, task, applicationId: app));
        Assert.False(checker.CanPerformTask(ann, task));
        Assert.False(checker.CanPerformTask(ann, BuildMasterSecuredTask.Builds_ManageBuild, applicationId: app));
        Assert.False(checker.CanPerformTask(BuiltInDirectory.GetUser("bob"), task, applicationId: app));

        // her own denial in Prod outweighs the group's grant there, but not for "any environment"
        Assert.Equal(-1, checker.FindPrivilege(ann, new ScopedTask(task, app, null, prod)));
        Assert.Equal(1, checker.FindPrivilege(ann, new ScopedTask(task, app)));
        Assert.Equal([task], checker.GetEffectivePrivileges(ann, app, null));
        Assert.Empty(checker.GetEffectivePrivileges(ann, app, prod));

        Assert.True(checker.CanPerformAnyTask(ann));
        Assert.False(checker.CanPerformAnyTask(UserDirectory.AnonymousUser));
        DB.Security_AddPrivilege(null, UserDirectory.EveryoneGroup.Name, "G", deploy, null, null, null, "G");
        Assert.True(new TaskChecker().CanPerformAnyTask(UserDirectory.AnonymousUser));
    }

    [Fact]
    public async Task ApplicationGroupPrivilegesReachTheGroupsApplications()
    {
        int view = DB.Security_CreateOrUpdateRole(null, "Viewer", null, $"{(int)BuildMasterSecuredTask.Applications_ViewApplication}");
        int group = (int)await this.db.ScalarAsync("""INSERT INTO "ApplicationGroups" ("ApplicationGroup_Name") VALUES ('Web') RETURNING "ApplicationGroup_Id" """);
        int inGroup = (int)await this.db.ScalarAsync($"""INSERT INTO "Applications" ("Application_Name", "ApplicationGroup_Id") VALUES ('Shop', {group}) RETURNING "Application_Id" """);
        int other = (int)await this.db.ScalarAsync("""INSERT INTO "Applications" ("Application_Name") VALUES ('Back') RETURNING "Application_Id" """);
        DB.Users_CreateOrUpdateUser("ann", null, null, null);
        DB.Security_AddPrivilege("ann", null, null, view, group, null, null, "G");

        var checker = new TaskChecker();
        var ann = BuiltInDirectory.GetUser("ann");
        Assert.True(checker.CanPerformTask(ann, BuildMasterSecuredTask.Applications_ViewApplication, applicationId: inGroup));
        Assert.True(checker.CanPerformTask(ann, BuildMasterSecuredTask.Applications_ViewApplication, applicationGroupId: group));
        Assert.False(checker.CanPerformTask(ann, BuildMasterSecuredTask.Applications_ViewApplication, applicationId: other));
    }
}
