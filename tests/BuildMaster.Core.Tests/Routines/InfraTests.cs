/*
 * Exercises the DB routines for environments, servers, server roles, containers, variables,
 * renderers, image-based services, agent connections, alerts and administration. They run against
 * a PostgreSQL database built from all scripts. Each test creates its rows through DB or a new
 * DB.Context, seeding with raw SQL only where no routine is used. It then reads the rows back to
 * check ordering and case-insensitive names. It also checks what null arguments keep and what a
 * delete takes along.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Npgsql;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.TableTypes;
using Privobex.Data;
using Xunit;

namespace BuildMaster.Core.Tests.Routines;

/// <summary>The routines of environments, servers, roles, variables and administration, through DB.</summary>
[Collection("Database")]
public sealed class InfraTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    /// <summary>
    /// Variable values are byte arrays, so test values are UTF-8 encoded here and decoded when they
    /// are compared.
    /// </summary>
    private static byte[] Bytes(string s) => Encoding.UTF8.GetBytes(s);

    [Fact]
    public async Task EnvironmentsKeepTheirServersParentsAndOrder()
    {
        int web = DB.Servers_CreateOrUpdateServer("web1", "<agent/>").Value;
        int db2 = DB.Servers_CreateOrUpdateServer("db1", null).Value;
        int prod = DB.Environments_CreateOrUpdateEnvironment("Prod", null, null, null, null).Value;
        // The server list is a comma-separated string of ids. Prod becomes Test's parent.
        int test = DB.Environments_CreateOrUpdateEnvironment("Test", $"{web},{db2}", prod, null, null).Value;
        // A second environment with an existing name fails in PostgreSQL with a unique violation,
        // which surfaces as PostgresException.
        Assert.Equal(PostgresErrorCodes.UniqueViolation, Assert.Throws<PostgresException>(() => DB.Environments_CreateOrUpdateEnvironment("Prod", null, null, null, null)).SqlState);

        var env = DB.Environments_GetEnvironment(test);
        // Test was created second and gets Display_Sequence 2.
        Assert.Equal(("Prod", 2), (env.Environments_Extended.Single().Parent_Environment_Name, env.Environments_Extended.Single().Display_Sequence));
        // Servers come back ordered by name, so db1 precedes web1.
        Assert.Equal(["db1", "web1"], env.Servers.Select(s => s.Server_Name));

        // Only the server list given: name, parent and sequence stay. A resequence moves it to the top.
        DB.Environments_CreateOrUpdateEnvironment(null, $"{web}", null, null, test);
        Assert.Equal(prod, DB.Environments_GetEnvironment(test).Environments_Extended.Single().Parent_Environment_Id);
        Assert.Equal([web], DB.Environments_GetEnvironment(test).Servers.Select(s => s.Server_Id));
        // Passing 0 as the sequence moves Test ahead of Prod in the environment list.
        new DB.Context().Environments_CreateOrUpdateEnvironment(null, null, null, 0, test);
        Assert.Equal(["Test", "Prod"], DB.Environments_GetEnvironments().Select(e => e.Environment_Name));

        var all = await new DB.Context().Environments_GetEnvironmentsAndServersAsync(includeServers: false);
        // With includeServers false, the environments and their memberships are returned but no
        // server rows: two environments, one membership for web1 in Test, no servers.
        Assert.Equal((2, 1, 0), (all.Environments_Extended.Count, all.EnvironmentServers_Extended.Count, all.Servers.Count));

        // A deleted environment takes its memberships and variables along; its children move up.
        int child = DB.Environments_CreateOrUpdateEnvironment("Child", null, test, null, null).Value;
        DB.Variables_CreateOrUpdateVariable("v", "S", Bytes("1"), Environment_Id: test);
        // Deleting Test removes the variable scoped to it and web1's membership, and leaves Child
        // with a null parent.
        DB.Environments_DeleteEnvironment(test);
        Assert.Null(DB.Environments_GetEnvironment(child).Environments_Extended.Single().Parent_Environment_Id);
        Assert.Empty(DB.Variables_GetVariables());
        Assert.Empty(DB.Servers_GetServer(web).Environments_Extended);
    }

    [Fact]
    public async Task ServersAndRolesAreFoundFilteredAndDeleted()
    {
        int prod = DB.Environments_CreateOrUpdateEnvironment("Prod", null, null, null, null).Value;
        int role = DB.ServerRoles_CreateOrUpdateServerRole("Web", null, null).Value;
        // Creates an enabled server in Prod with the Web role. The environment and role lists are
        // comma-separated ids, as for environments.
        int web = DB.Servers_CreateOrUpdateServer("web1", "<a/>", true, false, $"{prod}", $"{role}", null, null).Value;
        // The third argument, false, leaves off1 out of the enabled filter below.
        int off = DB.Servers_CreateOrUpdateServer("off1", null, false).Value;
        Assert.Equal(PostgresErrorCodes.UniqueViolation, Assert.Throws<PostgresException>(() => DB.Servers_CreateOrUpdateServer("web1", null)).SqlState);

        // Null arguments keep what is stored.
        await new DB.Context().Servers_CreateOrUpdateServerAsync("web1", null, serverId: web);
        var server = await DB.Servers_GetServerAsync(web);
        Assert.Equal(("<a/>", "Prod", "Web"), (server.Servers.Single().Agent_Configuration, server.Environments_Extended.Single().Environment_Name, server.ServerRoles_Extended.Single().ServerRole_Name));
        // Lookup by name ignores case: WEB1 finds web1.
        Assert.Equal(web, DB.Servers_GetServerByName("WEB1").Server_Id);

        Assert.Equal(["web1"], DB.Servers_GetServers(isEnabled: YNIndicator.Yes).Select(s => s.Server_Name));
        // Before any status update, neither server is in exception.
        Assert.Equal(["off1", "web1"], DB.Servers_GetServers(isException: false).Select(s => s.Server_Name));
        // An ERROR status puts off1 into the exception filter.
        await DB.Servers_UpdateServerStatusAsync(off, "ERROR", "1.0", null);
        Assert.Equal(["off1"], DB.Servers_GetServers(isException: true).Select(s => s.Server_Name));
        Assert.Equal([web], DB.Servers_SearchServers(role, prod).Servers.Select(s => s.Server_Id));
        // A new environment with no servers is passed straight from the create call's return
        // value; searching it finds nothing.
        Assert.Empty(DB.Servers_SearchServers(role, DB.Environments_CreateOrUpdateEnvironment("Test", null, null, null, null)).Servers);

        Assert.Equal(1, DB.ServerRoles_GetServerRole(role).Servers_Count);
        Assert.Equal(["Prod"], DB.ServerRoles_GetServerRolesEnvironments(null, role).Select(e => e.Environment_Name));
        Assert.Equal([role], new DB.Context().ServerRoles_SearchServerRoles(prod).Select(r => r.ServerRole_Id));
        // A null name keeps the role's name. The server list replaces the role's members with web1
        // and off1, giving two role-server rows.
        DB.ServerRoles_CreateOrUpdateServerRole(null, $"{web},{off}", role);
        Assert.Equal(2, (await new DB.Context().ServerRoles_GetServerRoleServersAsync()).Count);

        DB.Variables_CreateOrUpdateVariable("v", "S", Bytes("1"), Server_Id: web);
        // Deleting the server removes its server-scoped variable and its lookup by name.
        DB.Servers_DeleteServer(web);
        Assert.Null(DB.Servers_GetServerByName("web1"));
        Assert.Empty(DB.Variables_GetVariables());
        DB.ServerRoles_DeleteServerRole(role);
        Assert.Empty(DB.ServerRoles_GetServerRoles());
    }

    [Fact]
    public async Task ContainerScansReplaceTheServersContainers()
    {
        int server = DB.Servers_CreateOrUpdateServer("docker1", null).Value;
        ServerContainerEntry Entry(string name, string digest) => new() { Container_Name = name, Image_Digest = digest, State_Name = "running", Status_Text = "Up", Created_Date = new DateTime(2026, 1, 1) };
        // Each scan records a server's running containers in full.
        await DB.Servers_RecordRunningContainersAsync(server, new[] { Entry("a", "sha:1"), Entry("b", "sha:2") });
        // The second scan drops a and adds c; b is in both scans. Only b and c remain afterwards.
        await DB.Servers_RecordRunningContainersAsync(server, new[] { Entry("b", "sha:2"), Entry("c", "sha:2") });

        Assert.Equal(["b", "c"], DB.Servers_GetContainers(server).Select(c => c.Container_Name));
        var found = DB.Servers_GetContainersByDigest("sha:2");
        // b and c share the sha:2 digest, so a digest search finds both on docker1.
        Assert.Equal(("docker1", "Up", 2), (found[0].Server_Name, found[0].Status_Text, found.Count));
    }

    [Fact]
    public async Task VariablesAreKeptPerScopeAndNameInAnyCase()
    {
        int prod = DB.Environments_CreateOrUpdateEnvironment("Prod", null, null, null, null).Value;
        int global = DB.Variables_CreateOrUpdateVariable("Port", "S", Bytes("80"), Sensitive_Indicator: true).Value;
        // The same name with a different scope, here Prod, creates a separate variable.
        int scoped = DB.Variables_CreateOrUpdateVariable("Port", "S", Bytes("8080"), prod).Value;
        Assert.NotEqual(global, scoped);

        // The same name in another case and the same scope is the same variable; null keeps Sensitive.
        Assert.Equal(global, await DB.Variables_CreateOrUpdateVariableAsync("PORT", "S", Bytes("81")));
        var v = DB.Variables_GetVariable(global);
        Assert.Equal(("PORT", "81", true), (v.Variable_Name, Encoding.UTF8.GetString(v.Variable_Value), (bool)v.Sensitive_Indicator));
        // With every scope argument null, only the global variable is returned.
        Assert.Equal([global], new DB.Context().Variables_GetVariablesForScope(null, null, null, null, null).Select(x => x.Variable_Id));
        Assert.Equal([scoped], DB.Variables_GetVariablesForScope(prod).Select(x => x.Variable_Id));

        new DB.Context().Variables_DeleteVariable(scoped);
        Assert.Equal([global], DB.Variables_GetVariables().Select(x => x.Variable_Id));

        var infra = DB.Infrastructure_GetInfrastructure();
        // The infrastructure view counts one environment and no variables. The remaining global
        // variable is not among them, and the one environment variable was just deleted.
        Assert.Equal((1, 0), (infra.Environments_Extended.Count, infra.Variables.Count));
        DB.Variables_CreateOrUpdateVariable("Port", "S", Bytes("8080"), prod);
        // Re-adding the Prod-scoped Port makes it the single variable in the infrastructure view.
        Assert.Equal("Port", (await DB.Infrastructure_GetInfrastructureAsync()).Variables.Single().Variable_Name);
    }

    [Fact]
    public async Task BuildReleaseAndDeploymentVariablesAreSetPerOwner()
    {
        int appId = (int)await this.db.ScalarAsync("""INSERT INTO "Applications" ("Application_Name") VALUES ('App') RETURNING "Application_Id" """);
        DB.Releases_CreateOrUpdateRelease(appId, "1.0", "Standard", null);
        // The release is created through the routine, then read back by application and number to
        // get its id.
        int releaseId = DB.Releases_GetReleaseSlim(appId, "1.0").Release_Id;
        int buildId = (int)await this.db.ScalarAsync($"""INSERT INTO "Builds" ("Application_Id", "Release_Id", "Build_Number", "Build_Sequence") VALUES ({appId}, {releaseId}, '1', 1) RETURNING "Build_Id" """);
        // The build and the execution are inserted with raw SQL so that build and deployment
        // variables have owners.
        int executionId = (int)await this.db.ScalarAsync($"""INSERT INTO "Executions" ("ExecutionMode_Code", "Application_Id", "CreatedOn_Date", "Start_Date") VALUES ('B', {appId}, now(), now()) RETURNING "Execution_Id" """);

        DB.Variables_CreateOrUpdateReleaseVariable(releaseId, "a", "S", Bytes("1"), "Y", "N");
        // The second call on the same release and name overwrites the first. The value becomes 2,
        // and the bool arguments set Sensitive false and EvaluateVariables true, where the first
        // call passed the strings Y and N.
        await new DB.Context().Variables_CreateOrUpdateReleaseVariableAsync(releaseId, "a", "S", Bytes("2"), false, true);
        var rv = DB.Variables_GetReleaseVariables(releaseId).Single();
        Assert.Equal(("2", false, true), (Encoding.UTF8.GetString(rv.Variable_Value), (bool)rv.Sensitive_Indicator, (bool)rv.EvaluateVariables_Indicator));
        DB.Variables_DeleteReleaseVariable(releaseId, "a");
        Assert.Empty(DB.Variables_GetReleaseVariables(releaseId));

        // Named arguments show that the build's id is passed as packageId.
        DB.Variables_CreateOrUpdateBuildVariable(packageId: buildId, variableName: "b", typeCode: "S", variableValue: Bytes("x"), sensitiveIndicator: true, isFromApplication: false);
        Assert.Equal("b", (await new DB.Context().Variables_GetBuildVariablesAsync(buildId)).Single().Variable_Name);
        DB.Variables_DeleteBuildVariable(buildId, "b");
        Assert.Empty(DB.Variables_GetBuildVariables(buildId));

        await new DB.Context().Variables_CreateDeploymentVariableAsync(executionId, "d", "S", Bytes("y"), false, false);
        // The deployment variable is attached to the execution and read back by the execution's
        // id.
        Assert.Equal("d", (await DB.Variables_GetDeploymentVariablesAsync(executionId)).Single().Variable_Name);
    }

    [Fact]
    public async Task RenderersServicesAndConnectionsAreRecorded()
    {
        await DB.VariableValueRenderers_CreateOrUpdateVariableValueRendererAsync("$Color", "<b/>");
        int id = (await DB.VariableValueRenderers_GetVariableValueRenderersAsync()).Single().VariableValueRenderer_Id;
        // Passing the renderer's id renames it and replaces its render text instead of creating a
        // second renderer.
        await DB.VariableValueRenderers_CreateOrUpdateVariableValueRendererAsync("$Colour", "<i/>", VariableValueRendererId: id);
        Assert.Equal(("$Colour", "<i/>"), (DB.VariableValueRenderers_GetVariableValueRenderer(id).Variable_Name, DB.VariableValueRenderers_GetVariableValueRenderer(id).Render_Text));

        DB.ImageBasedServices_CreateOrUpdateImageBasedService(null, "dotnet", "repo", null, null, "dotnet");
        // A second image-based service with the same second argument, dotnet, is refused by the
        // database.
        Assert.Throws<PostgresException>(() => DB.ImageBasedServices_CreateOrUpdateImageBasedService(null, "dotnet", "other", null, null, null));
        // The single service id is read with raw SQL, since no routine here returns it.
        DB.ImageBasedServices_DeleteImageBasedService((int)await this.db.ScalarAsync("SELECT \"ImageBasedService_Id\" FROM \"ImageBasedServices\""));
        Assert.Equal(0L, await this.db.ScalarAsync("SELECT count(*) FROM \"ImageBasedServices\""));

        int refused = DB.AgentConnections_CreateConnection("10.0.0.1:1000").Value;
        DB.AgentConnections_CreateConnection("10.0.0.2:1000");
        // The first connection is marked R with a message.
        DB.AgentConnections_UpdateConnection(refused, DateTime.UtcNow, "R", "unknown agent");
        await DB.AgentConnections_DeactivateAllAsync();
        // After DeactivateAll, the ordered status list is D,R: the R connection keeps its code,
        // and the other connection becomes D.
        Assert.Equal("D,R", await this.db.ScalarAsync("SELECT string_agg(\"ConnectionStatus_Code\", ',' ORDER BY \"ConnectionStatus_Code\") FROM \"AgentConnections\""));
    }

    [Fact]
    public async Task AlertsAndAdministrationReportAndChangeWhatTheyName()
    {
        DB.Servers_CreateOrUpdateServer("a", null);
        int bad = DB.Servers_CreateOrUpdateServer("b", null).Value;
        await DB.Servers_UpdateServerStatusAsync(bad, "ERROR", null, null);
        // Setting Web.IgnoreServiceWarning to True turns the IgnoreServiceWarning alert attribute
        // true.
        DB.Configuration_SetValue("Web.IgnoreServiceWarning", "True");
        var alerts = XDocument.Parse(await DB.BuildMaster_GetAlertsAsync()).Root;
        // Alerts come back as XML. One of two servers is in ERROR, and no errors are in the log.
        Assert.Equal((true, false, "1", "2"), ((bool)alerts.Attribute("IgnoreServiceWarning"), (bool)alerts.Attribute("ErrorsInLog"), alerts.Attribute("ServersInErrorStatus").Value, alerts.Attribute("TotalServers").Value));

        // Database_GetInfo reports the name of the test database it is connected to.
        Assert.Equal(this.db.Name, DB.Database_GetInfo().Database_Name);
        await DB.Database_UpdateStatsAsync();

        int appId = (int)await this.db.ScalarAsync("""INSERT INTO "Applications" ("Application_Name") VALUES ('App') RETURNING "Application_Id" """);
        DB.Releases_CreateOrUpdateRelease(appId, "1.0", "Standard", null);
        // The admin edit addresses the release by application and number and sets its status to
        // Deployed.
        DB.AdminEdit_UpdateReleaseStatus(appId, "1.0", "Deployed");
        Assert.Equal("Deployed", DB.Releases_GetReleaseSlim(appId, "1.0").ReleaseStatus_Name);
    }
}
