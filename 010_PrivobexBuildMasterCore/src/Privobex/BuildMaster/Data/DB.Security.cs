/*
 * Reads and changes the security data: the task list, roles and their tasks, privileges that grant
 * or deny a role to a user or group, and named users. The static DB members forward to
 * Context.Default. Each Context member calls one named database procedure, passing its arguments
 * by position. Several reads come in synchronous and asynchronous pairs that call the same
 * procedure. A role's tasks are sent as one comma-separated string of task ids, while a
 * privilege's scope is sent as separate nullable ids.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static List<Tasks> Security_GetTasks() => Context.Default.Security_GetTasks();
    /// <summary>
    /// Array_Roles_Tid defaults to null, which asks for every role.
    /// </summary>
    public static List<Roles_Extended> Security_GetRoles(int? Array_Roles_Tid = null) => Context.Default.Security_GetRoles(Array_Roles_Tid);
    public static List<RoleTasks_Extended> Security_GetRoleTasks(int? Role_Id = null) => Context.Default.Security_GetRoleTasks(Role_Id);
    public static Task<List<RoleTasks_Extended>> Security_GetRoleTasksAsync(int? Role_Id = null) => Context.Default.Security_GetRoleTasksAsync(Role_Id);
    /// <summary>
    /// Returns a non-nullable int, unlike the nullable ids of other save calls. For example, a
    /// Tasks_Csv of "3,7" gives the role those two tasks.
    /// </summary>
    public static int Security_CreateOrUpdateRole(int? Role_Id, string Role_Name, string Role_Description, string Tasks_Csv) => Context.Default.Security_CreateOrUpdateRole(Role_Id, Role_Name, Role_Description, Tasks_Csv);
    /// <summary>
    /// Role_Id is a plain int here, so a null id cannot be passed to the delete.
    /// </summary>
    public static void Security_DeleteRole(int Role_Id) => Context.Default.Security_DeleteRole(Role_Id);
    /// <summary>
    /// Both filters are optional and are sent as null when left out.
    /// </summary>
    public static List<Privileges_Extended> Security_GetPrivileges(int? UserDirectory_Id = null, int? Application_Id = null) => Context.Default.Security_GetPrivileges(UserDirectory_Id, Application_Id);
    public static Task<List<Privileges_Extended>> Security_GetPrivilegesAsync(int? UserDirectory_Id = null, int? Application_Id = null) => Context.Default.Security_GetPrivilegesAsync(UserDirectory_Id, Application_Id);
    /// <summary>
    /// All eight arguments are forwarded in the same order, since the procedure takes them by
    /// position.
    /// </summary>
    public static void Security_AddPrivilege(string UserName, string GroupName, string GroupSource, int? RoleId, int? ProjectId, int? ApplicationId, int? EnvironmentId, string PrivilegeTypeCode)
        => Context.Default.Security_AddPrivilege(UserName, GroupName, GroupSource, RoleId, ProjectId, ApplicationId, EnvironmentId, PrivilegeTypeCode);
    /// <summary>
    /// Takes the privilege's own id, not a role or principal id.
    /// </summary>
    public static Task Security_RemovePrivilegeAsync(int Privilege_Id) => Context.Default.Security_RemovePrivilegeAsync(Privilege_Id);
    public static Task<List<NamedUsers>> Security_GetNamedUsersAsync() => Context.Default.Security_GetNamedUsersAsync();
    /// <summary>
    /// Removes a named user by name rather than by an id.
    /// </summary>
    public static Task Security_RemoveNamedUserAsync(string User_Name) => Context.Default.Security_RemoveNamedUserAsync(User_Name);

    partial class Context
    {
        /// <summary>
        /// Takes no filter and returns every task row.
        /// </summary>
        public List<Tasks> Security_GetTasks() => this.Rows<Tasks>("Security_GetTasks");

        /// <summary>Every role by name, or the one whose id is given.</summary>
        public List<Roles_Extended> Security_GetRoles(int? Array_Roles_Tid = null) => this.Rows<Roles_Extended>("Security_GetRoles", Array_Roles_Tid);
        /// <summary>
        /// Role_Id defaults to null and is sent as it is.
        /// </summary>
        public List<RoleTasks_Extended> Security_GetRoleTasks(int? Role_Id = null) => this.Rows<RoleTasks_Extended>("Security_GetRoleTasks", Role_Id);
        /// <summary>
        /// Calls the same procedure as the synchronous read, so both forms return the same rows.
        /// </summary>
        public Task<List<RoleTasks_Extended>> Security_GetRoleTasksAsync(int? Role_Id = null) => this.RowsAsync<RoleTasks_Extended>("Security_GetRoleTasks", Role_Id);

        /// <summary>Creates the role (no id) or updates it; its tasks become the ids of the comma-separated list. Returns the role's id.</summary>
        public int Security_CreateOrUpdateRole(int? Role_Id, string Role_Name, string Role_Description, string Tasks_Csv) => this.Scalar<int>("Security_CreateOrUpdateRole", Role_Id, Role_Name, Role_Description, Tasks_Csv);
        /// <summary>
        /// Synchronous delete, which returns once the procedure call finishes.
        /// </summary>
        public void Security_DeleteRole(int Role_Id) => this.Call("Security_DeleteRole", Role_Id);

        /// <summary>
        /// A null filter is sent as null rather than being dropped.
        /// </summary>
        public List<Privileges_Extended> Security_GetPrivileges(int? UserDirectory_Id = null, int? Application_Id = null) => this.Rows<Privileges_Extended>("Security_GetPrivileges", UserDirectory_Id, Application_Id);
        public Task<List<Privileges_Extended>> Security_GetPrivilegesAsync(int? UserDirectory_Id = null, int? Application_Id = null) => this.RowsAsync<Privileges_Extended>("Security_GetPrivileges", UserDirectory_Id, Application_Id);

        /// <summary>
        /// Grants (PrivilegeTypeCode G) or denies (D) the role to the principal named in GroupName, a user when GroupSource is U
        /// and a group when it is G, scoped by the application group (ProjectId), application and environment given.
        /// </summary>
        public void Security_AddPrivilege(string UserName, string GroupName, string GroupSource, int? RoleId, int? ProjectId, int? ApplicationId, int? EnvironmentId, string PrivilegeTypeCode)
            => this.Call("Security_AddPrivilege", UserName, GroupName, GroupSource, RoleId, ProjectId, ApplicationId, EnvironmentId, PrivilegeTypeCode);
        /// <summary>
        /// Awaitable removal by privilege id through a single procedure call.
        /// </summary>
        public Task Security_RemovePrivilegeAsync(int Privilege_Id) => this.CallAsync("Security_RemovePrivilege", Privilege_Id);

        /// <summary>
        /// Adds a user by name; no id is returned.
        /// </summary>
        public void Security_AddNamedUser(string User_Name) => this.Call("Security_AddNamedUser", User_Name);
        /// <summary>
        /// active defaults to null and is passed through. Only the first row is kept, so null comes
        /// back when no user matches.
        /// </summary>
        public NamedUsers Security_GetNamedUser(string User_Name, YNIndicator? active = null) => this.Rows<NamedUsers>("Security_GetNamedUser", User_Name, active).FirstOrDefault();
        /// <summary>
        /// Same procedure as the asynchronous form below it.
        /// </summary>
        public List<NamedUsers> Security_GetNamedUsers() => this.Rows<NamedUsers>("Security_GetNamedUsers");
        public Task<List<NamedUsers>> Security_GetNamedUsersAsync() => this.RowsAsync<NamedUsers>("Security_GetNamedUsers");
        public Task Security_RemoveNamedUserAsync(string User_Name) => this.CallAsync("Security_RemoveNamedUser", User_Name);
    }
}
