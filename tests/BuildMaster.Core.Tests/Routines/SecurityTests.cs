/*
 * Drives the security routines of the DB layer against a scripted database and checks what each
 * one stores and returns. The routines cover roles and their tasks, privileges, users and groups,
 * named users, user directories and API keys with their access logs. Each test writes rows through
 * one routine and reads them back through others. Several steps check cascades: deleting a group,
 * user, role, application or key also removes the privileges or logs that hang off it.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Npgsql;
using Privobex.BuildMaster.Data;
using Privobex.Data;
using Privobex.Security;
using Xunit;

namespace BuildMaster.Core.Tests.Routines;

/// <summary>The routines of users, groups, roles, privileges, named users, user directories and API keys, through DB.</summary>
[Collection("Database")]
public sealed class SecurityTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    /// <summary>The seeded tasks are the enum's members, and a role made of them is granted, listed and deleted with its privileges.</summary>
    [Fact]
    public async Task RolesGrantTheSeededTasksAndPrivilegesHangOffThem()
    {
        var tasks = DB.Security_GetTasks();
        // The seeded task table must match the enum exactly, both in its ids and in its names, and
        // in the same order.
        Assert.Equal(Enum.GetValues<BuildMasterSecuredTask>().Select(t => ((int)t, t.ToString())), tasks.Select(t => (t.Task_Id, t.Task_Name)));
        Assert.All(tasks, t => Assert.Contains('_', t.Task_Name));

        // The admin role is given every seeded task id, joined into one comma-separated string.
        int admin = DB.Security_CreateOrUpdateRole(null, "Administer", "all", string.Join(",", tasks.Select(t => t.Task_Id)));
        // Of this string, only Builds_ViewBuild comes back as a task of the role; the 9999 entry
        // and the blank after the trailing comma add nothing.
        int viewer = DB.Security_CreateOrUpdateRole(null, "Viewer", null, $"{(int)BuildMasterSecuredTask.Builds_ViewBuild}, 9999,");
        Assert.Equal([(int)BuildMasterSecuredTask.Builds_ViewBuild], DB.Security_GetRoleTasks(viewer).Select(t => t.Task_Id));
        // Reading the tasks of all roles and keeping the admin's rows gives one row per seeded
        // task.
        Assert.Equal(tasks.Count, (await DB.Security_GetRoleTasksAsync()).Count(t => t.Role_Id == admin));
        Assert.Equal(["Administer", "Viewer"], DB.Security_GetRoles().Select(r => r.Role_Name));
        // The admin role is not application-scopeable, while the Viewer role, looked up through
        // the named filter argument, is.
        Assert.False(DB.Security_GetRoles(admin).Single().Application_Scopeable_Indicator);
        Assert.True(DB.Security_GetRoles(Array_Roles_Tid: viewer).Single().Application_Scopeable_Indicator);

        // Updating replaces the tasks; a name another role has is refused.
        Assert.Equal(viewer, DB.Security_CreateOrUpdateRole(viewer, "Viewer", "builds", ""));
        // Saving the role with an empty task string leaves it with no tasks.
        Assert.Empty(DB.Security_GetRoleTasks(viewer));
        // A new role reusing the name Viewer fails with a Postgres unique violation.
        var duplicate = Assert.Throws<PostgresException>(() => DB.Security_CreateOrUpdateRole(null, "Viewer", null, ""));
        Assert.Equal(PostgresErrorCodes.UniqueViolation, duplicate.SqlState);

        // The same privilege twice is kept once; users and groups are told apart by GroupSource.
        DB.Security_AddPrivilege(null, "Administrators", "G", admin, null, null, null, "G");
        // The second identical grant adds no row; the listing below holds one Administrators
        // entry.
        DB.Security_AddPrivilege(null, "Administrators", "G", admin, null, null, null, "G");
        // The named arguments show that GroupSource "U" makes the name a user principal, even
        // though it is passed as GroupName; it is listed with PrincipalType_Code "U".
        DB.Security_AddPrivilege(UserName: null, GroupName: "bob", GroupSource: "U", RoleId: viewer, ProjectId: null, ApplicationId: null, EnvironmentId: null, PrivilegeTypeCode: "D");
        var privileges = await DB.Security_GetPrivilegesAsync();
        Assert.Equal([("Administer", "G", "Administrators", "G"), ("Viewer", "U", "bob", "D")], privileges.Select(p => (p.Role_Name, p.PrincipalType_Code, p.Principal_Name, p.PrivilegeType_Code)));
        Assert.Equal(2, DB.Security_GetPrivileges(1, null).Count);

        // An application keeps only the privileges scoped to it.
        int appId = (int)await this.db.ScalarAsync("""INSERT INTO "Applications" ("Application_Name") VALUES ('Shop') RETURNING "Application_Id" """);
        // This privilege is scoped to the new application, so it is the only one returned when
        // filtering on that application.
        DB.Security_AddPrivilege(null, "Developers", "G", admin, null, appId, null, "G");
        Assert.Equal([("Developers", "Shop")], DB.Security_GetPrivileges(null, appId).Select(p => (p.Principal_Name, p.Application_Name)));
        // After this delete, the empty list at the end depends on the application's privilege
        // having gone with it. Administrators is removed by id, as privileges[0], and bob's
        // privilege goes with the Viewer role.
        await this.db.ExecuteAsync("""DELETE FROM "Applications" """);

        await new DB.Context().Security_RemovePrivilegeAsync(privileges[0].Privilege_Id);
        DB.Security_DeleteRole(viewer);
        Assert.Empty(DB.Context.Default.Security_GetPrivileges());
        Assert.Empty(DB.Security_GetRoleTasks(viewer));
    }

    [Fact]
    public async Task UsersTakeExactlyTheGroupsOfTheirXmlAndDeletesTakeTheirPrivileges()
    {
        DB.Users_CreateGroup("Administrators");
        // A second group with the same name is refused with a unique violation.
        Assert.Equal(PostgresErrorCodes.UniqueViolation, Assert.Throws<PostgresException>(() => DB.Users_CreateGroup("Administrators")).SqlState);

        // The groups come from the XML. The entity &amp; arrives as "R&D", and that group, never
        // created by hand, is listed among the groups afterwards.
        DB.Users_CreateOrUpdateUser("Admin", "Admin", null, "<groups><group>Administrators</group><group>R&amp;D</group></groups>");
        DB.Users_CreateOrUpdateUser("bob", "Bob", "bob@example.com", "<groups />");
        var users = DB.Users_GetUsers();
        Assert.Equal(["Admin", "bob"], users.Select(u => u.User_Name));
        Assert.Equal([("Admin", "Administrators"), ("Admin", "R&D")], users.UserGroups.Select(g => (g.User_Name, g.Group_Name)));
        Assert.Equal(["Administrators", "R&D"], (await DB.Users_GetGroupsAsync()).Select(g => g.Group_Name));
        Assert.Equal("bob@example.com", (await DB.Users_GetUsersAsync("bob")).Single().Email_Address);

        // A new save sets the names and replaces the groups.
        DB.Users_CreateOrUpdateUser("Admin", "The Admin", "a@example.com", "<groups><group>Administrators</group></groups>");
        // Saving again overwrites the display name and email and replaces the group list; Admin
        // keeps only Administrators.
        Assert.Equal(("The Admin", "a@example.com"), DB.Users_GetUsers("Admin").Select(u => (u.Display_Name, u.Email_Address)).Single());
        Assert.Equal(["Administrators"], DB.Users_GetUserGroups("Admin").Select(g => g.Group_Name));
        Assert.Equal(["Admin"], DB.Users_GetUsersInGroup("Administrators").Select(u => u.User_Name));

        int role = DB.Security_CreateOrUpdateRole(null, "Administer", null, "");
        DB.Security_AddPrivilege(null, "Administrators", "G", role, null, null, null, "G");
        DB.Security_AddPrivilege(null, "bob", "U", role, null, null, null, "G");
        DB.Security_AddPrivilege(null, "Admin", "U", role, null, null, null, "G");

        // Deleting the group removes its memberships and its privilege, and deleting bob removes
        // his user privilege. Only Admin's own privilege remains.
        DB.Users_DeleteGroup("Administrators");
        DB.Users_DeleteUser("bob");
        // Admin's only group after the second save was Administrators, so no user-group rows
        // remain.
        Assert.Empty(await DB.Users_GetUserGroupsAsync());
        Assert.Equal(["Admin"], DB.Users_GetUsers(null).Select(u => u.User_Name));
        Assert.Equal(["Admin"], DB.Security_GetPrivileges().Select(p => p.Principal_Name));
    }

    [Fact]
    public async Task NamedUsersAreCountedUntilRemoved()
    {
        DB.Context.Default.Security_AddNamedUser("bob");
        // With active: true, the lookup finds only a named user that is currently active.
        Assert.NotNull(DB.Context.Default.Security_GetNamedUser("bob", active: true));
        Assert.Equal(["bob"], DB.Context.Default.Security_GetNamedUsers().Select(u => u.User_Name));

        await DB.Security_RemoveNamedUserAsync("bob");
        Assert.Null(DB.Context.Default.Security_GetNamedUser("bob", active: true));
        // Removing does not delete the row: the unfiltered lookup still finds bob, with
        // Active_Indicator false.
        Assert.False(DB.Context.Default.Security_GetNamedUser("bob").Active_Indicator);
        Assert.Empty(await DB.Security_GetNamedUsersAsync());

        // Adding bob again makes the existing user active once more.
        DB.Context.Default.Security_AddNamedUser("bob");
        Assert.NotNull(DB.Context.Default.Security_GetNamedUser("bob", active: true));
    }

    /// <summary>The built-in directory is written with its own id 1, as resetadminpassword does; a later new directory gets the next id.</summary>
    [Fact]
    public void DirectoriesAreCreatedWithAGivenIdEnabledAndDeleted()
    {
        Assert.Equal(1, DB.UserDirectories_CreateOrUpdateDirectory("Built-in", "<a/>", null, 1));
        // A second save with id 1 updates that row instead of adding one; the final check sees its
        // new name and configuration.
        Assert.Equal(1, DB.UserDirectories_CreateOrUpdateDirectory("Built-in Users", "<b/>", null, 1));
        // A directory saved without an id gets the next one, 2, after the explicit 1.
        int ldap = DB.UserDirectories_CreateOrUpdateDirectory("LDAP", "<c/>", null, null).Value;
        Assert.Equal(2, ldap);

        DB.UserDirectories_SetEnabled(1, false);
        using (var context = new DB.Context())
        {
            // The delete runs inside a transaction opened on its own context and is committed
            // before the context is disposed.
            context.BeginTransaction();
            context.UserDirectories_DeleteDirectory(ldap);
            context.CommitTransaction();
        }

        var dir = DB.UserDirectories_GetDirectories().Single();
        // Only the disabled built-in directory is left.
        Assert.Equal(("Built-in Users", "<b/>", false), (dir.UserDirectory_Name, dir.UserDirectory_Configuration, (bool)dir.Enabled_Indicator));
    }

    [Fact]
    public async Task ApiKeyRequestsAreLoggedNewestFirstAndGoWithTheirKey()
    {
        // The keys are inserted with plain SQL; k2 has no description and no configuration.
        await this.db.ExecuteAsync("""INSERT INTO "ApiKeys" ("ApiKey_Text", "ApiKey_Description", "ApiKey_Configuration") VALUES ('k1', 'first', '<ApiKey/>'), ('k2', NULL, NULL)""");
        var k1 = DB.ApiKeys_GetApiKeyByName("k1");
        Assert.Equal(("first", "<ApiKey/>"), (k1.ApiKey_Description, k1.ApiKey_Configuration));
        // An unknown key text gives null rather than an exception.
        Assert.Null(DB.ApiKeys_GetApiKeyByName("nope"));
        Assert.Equal(["k1", "k2"], DB.Context.Default.ApiKeys_GetApiKeys().Select(k => k.ApiKey_Text));

        var when = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // Three requests are logged one minute apart, the first two for k1 and the last for k2.
        // Only the first carries a response body.
        await DB.ApiKeys_LogRequestAsync("k1", when, "/api/a", "GET", "127.0.0.1", 200, null, Encoding.UTF8.GetBytes("ok"));
        await DB.ApiKeys_LogRequestAsync("k1", when.AddMinutes(1), "/api/b", "POST", null, 500, [1], null);
        await DB.ApiKeys_LogRequestAsync("k2", when.AddMinutes(2), "/api/c", "GET", null, 403, null, null);

        // With no key filter and no count, the log of every key comes back, newest first.
        Assert.Equal(["/api/c", "/api/b", "/api/a"], DB.ApiKeys_GetAccessLogs(null, null).Select(l => l.Request_Url));
        // A count of 1 keeps only k1's newest entry, /api/b, and the row carries the key's text.
        var latest = DB.ApiKeys_GetAccessLogs(k1.ApiKey_Id, 1).Single();
        Assert.Equal(("/api/b", "k1", when.AddMinutes(1)), (latest.Request_Url, latest.ApiKey_Text, latest.Request_Date));
        // The last entry of k1's newest-first list is its oldest request, /api/a, which is read
        // back by id with its body.
        var first = DB.ApiKeys_GetAccessLog(DB.ApiKeys_GetAccessLogs(k1.ApiKey_Id, null).Last().ApiKeyAccessLog_Id);
        Assert.Equal(("ok", 200), (Encoding.UTF8.GetString(first.Response_Body), first.Response_StatusCode));

        // Deleting k1 removes its logs as well; only k2's request remains.
        DB.ApiKeys_DeleteApiKey(k1.ApiKey_Id);
        Assert.Null(DB.ApiKeys_GetApiKey(k1.ApiKey_Id));
        Assert.Equal(["/api/c"], DB.ApiKeys_GetAccessLogs(null, 10).Select(l => l.Request_Url));
    }
}
