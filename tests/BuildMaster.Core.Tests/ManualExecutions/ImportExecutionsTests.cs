/*
 * Round-trips users, privileges and infrastructure through their JSON export models and the
 * matching import executions. Each test captures the current state as JSON with Write, then
 * changes the database so it differs from that export. Where DryRun is used, the test first runs a
 * dry-run import and shows the change is still there, then runs a real import. It then asserts
 * that the exported state is back and, where Mirror is set, that rows absent from the JSON are
 * deleted. RunAsync persists and reloads each execution the way the service does before running it
 * with a scoped log.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Extensibility.ManualExecutions;
using Privobex.BuildMaster.Extensibility.ManualExecutions.Security;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.Users;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.Core.Tests.ManualExecutions;

/// <summary>The import executions that the import pages queue: exported JSON brings the data back; dry runs change nothing.</summary>
[Collection("Database")]
public sealed class ImportExecutionsTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public async Task UsersAndGroupsComeBackWithTheirPasswordsAndMirrorDeletesTheRest()
    {
        DB.Users_CreateGroup("A");
        // Group membership is passed as an XML list naming group A.
        DB.Users_CreateOrUpdateUser("Keep", "Keep", null, "<groups><group>A</group></groups>");
        // The password is set through the built-in directory so the restored user can later be
        // checked by signing in with it.
        BuiltInDirectory.SetPassword("Keep", "pw");
        // The export is taken before the deletion below, and the later sign-in check relies on the
        // JSON carrying the user's password.
        var json = Write(new AllUsersJsonModel(await DB.Users_GetUsersAsync(), await DB.Users_GetUserGroupsAsync(), await DB.Users_GetGroupsAsync(), false).Write);

        // The database now diverges from the export: the exported user is removed and an
        // unexported one is added, for Mirror to reconcile.
        DB.Users_DeleteUser("Keep");
        DB.Users_CreateOrUpdateUser("Extra", "Extra", null, "<groups></groups>");

        await RunAsync(new ImportUsersAndGroupsExecution { UsersJson = json, Mirror = true, DryRun = true });
        // The dry run must not restore the deleted user.
        Assert.Null(BuiltInDirectory.GetUser("Keep"));

        await RunAsync(new ImportUsersAndGroupsExecution { UsersJson = json, Mirror = true });
        // Looking the user up with the old password shows that the password came back with the
        // import.
        var keep = BuiltInDirectory.GetUser("Keep", "pw");
        Assert.True(keep?.IsMemberOfGroup("A"));
        // Mirror removes users that are absent from the JSON.
        Assert.Null(BuiltInDirectory.GetUser("Extra"));
    }

    [Fact]
    public async Task PrivilegesComeBackByName()
    {
        // The role grants the first two task ids, and that count is checked after the import.
        var role = DB.Security_CreateOrUpdateRole(null, "Viewers", null, string.Join(",", DB.Security_GetTasks().Take(2).Select(t => t.Task_Id)));
        DB.Security_AddPrivilege(null, "Devs", "G", role, null, null, null, "G");
        var json = Write(new AllPrivilegesJsonModel(await DB.Security_GetRoleTasksAsync(), await DB.Security_GetPrivilegesAsync()).Write);

        // Removes every privilege and the role, so the import has to recreate the role and relink
        // the privilege by name.
        foreach (var p in await DB.Security_GetPrivilegesAsync())
            await DB.Security_RemovePrivilegeAsync(p.Privilege_Id);
        DB.Security_DeleteRole(role);

        await RunAsync(new ImportPrivilegesExecution { PrivilegesJson = json });
        // The privilege is looked up by principal name because ids can change across the delete
        // and re-import.
        var privilege = Assert.Single((await DB.Security_GetPrivilegesAsync()).Where(p => p.Principal_Name == "Devs"));
        Assert.Equal(("Viewers", "G", "G"), (privilege.Role_Name, privilege.PrincipalType_Code, privilege.PrivilegeType_Code));
        // The recreated role keeps both of its tasks.
        Assert.Equal(2, (await DB.Security_GetRoleTasksAsync(privilege.Role_Id)).Count);
    }

    [Fact]
    public async Task InfrastructureComesBackWithVariablesAndMirrorDeletesTheRest()
    {
        var env = DB.Environments_CreateOrUpdateEnvironment("Staging", null, null, null, null);
        // The server is placed in the environment by passing the environment id as a string.
        var server = DB.Servers_CreateOrUpdateServer("web1", "", null, null, env.ToString(), null, null, null);
        // A server-scoped variable that IncludeVariables must bring back.
        await DB.Variables_CreateOrUpdateVariableAsync("Port", "S", PrivobexLib.UTF8Encoding.GetBytes("8080"), Server_Id: server);
        var json = Write(new AllInfrastructureJsonModel(DB.Infrastructure_GetInfrastructure()).Write);

        DB.Servers_DeleteServer(server);
        // An environment that is not in the export, which Mirror should delete.
        DB.Environments_CreateOrUpdateEnvironment("Other", null, null, null, null);

        await RunAsync(new ImportInfrastructureExecution { InfrastructureJson = json, Mirror = true, IncludeVariables = true, DryRun = true });
        // After the dry run the deleted server is still missing.
        Assert.DoesNotContain(new AllInfrastructureJsonModel(DB.Infrastructure_GetInfrastructure()).Servers, s => s.Name == "web1");

        await RunAsync(new ImportInfrastructureExecution { InfrastructureJson = json, Mirror = true, IncludeVariables = true });
        var after = new AllInfrastructureJsonModel(DB.Infrastructure_GetInfrastructure());
        var web1 = Assert.Single(after.Servers, s => s.Name == "web1");
        // Environment membership comes back by name.
        Assert.Equal(["Staging"], web1.Environments);
        Assert.Equal("8080", web1.Variables["Port"].Value);
        Assert.DoesNotContain(after.Environments, e => e.Name == "Other");
    }

    /// <summary>
    /// Runs an export model's write method against an in-memory UTF-8 writer and returns the bytes,
    /// which the import executions take as their JSON.
    /// </summary>
    private static byte[] Write(System.Action<TextWriter, bool> write)
    {
        using var buffer = new MemoryStream();
        // leaveOpen is true, so disposing the writer flushes it without closing the stream that
        // ToArray reads next.
        using (var writer = new StreamWriter(buffer, PrivobexLib.UTF8Encoding, 16, true))
            write(writer, false);
        return buffer.ToArray();
    }

    /// <summary>Runs the execution as the service does: stored as persisted XML, read back, run with its own log.</summary>
    private static async Task RunAsync(GeneralExecution execution)
    {
        var xml = execution.SerializeToPersistedObjectXml();
        // The execution is stored as persisted XML and the deserialized copy is run, matching the
        // service path.
        int id = DB.Executions_CreateManualExecution("Import", xml, true).Value;
        using var log = ScopedExecutionLog.Create(id);
        await xml.DeserializeFromPersistedObjectXml<GeneralExecution>(true).ExecuteAsync(new Context(id, log));
        await log.CompleteAllAsync();
    }

    /// <summary>
    /// Minimal context for running the execution: it carries the given id and log and a token that
    /// is never cancelled.
    /// </summary>
    private sealed class Context(int executionId, ScopedExecutionLog log) : IGeneralExecutionContext
    {
        public int ExecutionId { get; } = executionId;
        public CancellationToken CancellationToken => default;
        public ScopedExecutionLog Log { get; } = log;
    }
}
