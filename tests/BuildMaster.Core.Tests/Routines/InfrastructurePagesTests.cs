/*
 * Checks what the infrastructure and variable pages read and check, by calling the DB routines
 * against a freshly scripted test database. It covers how many servers each environment counts,
 * the agent name each server shows, deleting a value renderer by id, and whether the current user
 * may manage variables. Each test writes its own rows. DisposeAsync sets UserContext.Current back
 * to null so the user chosen in a test is not left as the current one.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Serialization;
using Xunit;
using VariableRules = Privobex.BuildMaster.Util.Variables;

namespace BuildMaster.Core.Tests.Routines;

/// <summary>What the infrastructure and variable pages read and check: server counts, agent types, renderers, who may manage variables.</summary>
[Collection("Database")]
public sealed class InfrastructurePagesTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test works on its own TestDatabase.
    /// </summary>
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        // The scripts are applied before any test body runs, so the routines called below exist in
        // the database.
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync()
    {
        UserContext.Current = null;
        return this.db.DisposeAsync();
    }

    [Fact]
    public void EnvironmentsCountTheirServersAndServersNameTheirAgentType()
    {
        // web1 stores a serialized LocalAgent and db1 stores none; the second assertion expects
        // these to show as "Local" and "None".
        int web = DB.Servers_CreateOrUpdateServer("web1", Persistence.SerializeToPersistedObjectXml(new LocalAgent())).Value;
        int db1 = DB.Servers_CreateOrUpdateServer("db1", null).Value;
        // An environment's servers are passed as one string of comma-separated server ids.
        DB.Environments_CreateOrUpdateEnvironment("Prod", $"{web},{db1}", null, null, null);
        DB.Environments_CreateOrUpdateEnvironment("Test", null, null, null, null);

        // Order() sorts the tuples, so the check does not depend on the order in which the routine
        // returns rows.
        Assert.Equal([("Prod", 2), ("Test", 0)], DB.Environments_GetEnvironments().Select(e => (e.Environment_Name, e.Servers_Count)).Order());
        Assert.Equal([("db1", "None"), ("web1", "Local")], DB.Servers_GetServers().Select(s => (s.Server_Name, s.AgentDisplay.Value)).Order());
    }

    [Fact]
    public async Task AValueRendererIsDeletedByItsId()
    {
        await DB.VariableValueRenderers_CreateOrUpdateVariableValueRendererAsync("$Link", "<a href=\"$Value\">$Value</a>");
        await DB.VariableValueRenderers_CreateOrUpdateVariableValueRendererAsync("$Other", "<b>$Value</b>");
        var link = (await DB.VariableValueRenderers_GetVariableValueRenderersAsync()).Single(r => r.Variable_Name == "$Link");

        await DB.VariableValueRenderers_DeleteVariableValueRendererAsync(link.VariableValueRenderer_Id);

        Assert.Equal(["$Other"], (await DB.VariableValueRenderers_GetVariableValueRenderersAsync()).Select(r => r.Variable_Name));
    }

    [Fact]
    public async Task ApplicationManagersManageTheirApplicationsVariablesButNotGlobalOnes()
    {
        int app = (int)await this.db.ScalarAsync("""INSERT INTO "Applications" ("Application_Name") VALUES ('Shop') RETURNING "Application_Id" """);
        int manage = DB.Security_CreateOrUpdateRole(null, "Manager", null, $"{(int)BuildMasterSecuredTask.Applications_ManageApplication}");
        DB.Users_CreateOrUpdateUser("ann", null, null, null);
        // The grant goes to the user ann, with the Manager role, scoped only to the new
        // application, with type code "G".
        DB.Security_AddPrivilege("ann", null, null, manage, null, app, null, "G");
        // The cache is dropped after the grant and before ann's context is built, so the checks
        // below see the privilege just written.
        UserContext.InvalidateCache();
        UserContext.Current = new UserContext(BuiltInDirectory.GetUser("ann"));

        // Only a context carrying that application's id passes; a context with no scope, or with
        // only an environment id, does not.
        Assert.True(VariableRules.UserCanManage(new SimpleBuildMasterContext(applicationId: app)));
        Assert.False(VariableRules.UserCanManage(new SimpleBuildMasterContext()));
        Assert.False(VariableRules.UserCanManage(new SimpleBuildMasterContext(environmentId: 1)));
        DB.Variables_CreateOrUpdateVariable("v", "S", [], Application_Id: app);
        // A variable stored under the application validates without throwing, while the unscoped
        // context throws SecuredTaskDeniedException.
        VariableRules.ValidateManagePermissions(DB.Variables_GetVariables().Single());
        Assert.Throws<SecuredTaskDeniedException>(() => VariableRules.ValidateManagePermissions(new SimpleBuildMasterContext()));
    }
}
