/*
 * Reads and changes users and groups. Users_GetUsers runs one routine that returns two result
 * sets, users and then group memberships, and ReadUsers joins them into one Outputs.Users_GetUsers
 * object whose enumeration yields only the users. The other reads each return one list, and the
 * writes return nothing. Static members use Context.Default, and each Context member passes its
 * arguments in order as $1, $2… to the routine with the same name.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static Outputs.Users_GetUsers Users_GetUsers(string User_Name = null) => Context.Default.Users_GetUsers(User_Name);
    public static Task<Outputs.Users_GetUsers> Users_GetUsersAsync(string User_Name = null) => Context.Default.Users_GetUsersAsync(User_Name);
    public static List<UserGroups> Users_GetUserGroups(string User_Name = null) => Context.Default.Users_GetUserGroups(User_Name);
    public static Task<List<UserGroups>> Users_GetUserGroupsAsync(string User_Name = null) => Context.Default.Users_GetUserGroupsAsync(User_Name);
    public static List<Groups> Users_GetGroups() => Context.Default.Users_GetGroups();
    public static Task<List<Groups>> Users_GetGroupsAsync() => Context.Default.Users_GetGroupsAsync();
    public static List<Tables.Users> Users_GetUsersInGroup(string Group_Name) => Context.Default.Users_GetUsersInGroup(Group_Name);
    public static void Users_CreateGroup(string Group_Name) => Context.Default.Users_CreateGroup(Group_Name);
    public static void Users_CreateOrUpdateUser(string User_Name, string Display_Name, string Email_Address, string Groups_Xml) => Context.Default.Users_CreateOrUpdateUser(User_Name, Display_Name, Email_Address, Groups_Xml);
    public static void Users_DeleteUser(string User_Name) => Context.Default.Users_DeleteUser(User_Name);
    public static void Users_DeleteGroup(string Group_Name) => Context.Default.Users_DeleteGroup(Group_Name);

    partial class Outputs
    {
        /// <summary>The users (by name) and their group memberships; enumerating it gives the users.</summary>
        public sealed class Users_GetUsers : IEnumerable<Tables.Users>
        {
            /// <summary>
            /// ReadUsers fills this from the first result set.
            /// </summary>
            public List<Tables.Users> Users { get; init; }
            /// <summary>
            /// ReadUsers fills this from the second result set. It is one flat list, not grouped
            /// per user, so the caller must match memberships to users.
            /// </summary>
            public List<UserGroups> UserGroups { get; init; }

            /// <summary>
            /// Delegates to the Users list, so a foreach or LINQ query over the object sees the
            /// users and never the memberships.
            /// </summary>
            public IEnumerator<Tables.Users> GetEnumerator() => this.Users.GetEnumerator();
            /// <summary>
            /// The non-generic enumerator that IEnumerable requires reuses the generic one.
            /// </summary>
            IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
        }
    }

    partial class Context
    {
        /// <summary>Every user, or the one named, with the groups of each.</summary>
        public Outputs.Users_GetUsers Users_GetUsers(string User_Name = null) => ReadUsers(this.Sets("Users_GetUsers", User_Name));
        /// <summary>
        /// The async form parses its result through the same ReadUsers as the sync form, so both
        /// read the sets in the same way.
        /// </summary>
        public async Task<Outputs.Users_GetUsers> Users_GetUsersAsync(string User_Name = null) => ReadUsers(await this.SetsAsync("Users_GetUsers", User_Name));
        public List<UserGroups> Users_GetUserGroups(string User_Name = null) => this.Rows<UserGroups>("Users_GetUserGroups", User_Name);
        public Task<List<UserGroups>> Users_GetUserGroupsAsync(string User_Name = null) => this.RowsAsync<UserGroups>("Users_GetUserGroups", User_Name);
        public List<Groups> Users_GetGroups() => this.Rows<Groups>("Users_GetGroups");
        public Task<List<Groups>> Users_GetGroupsAsync() => this.RowsAsync<Groups>("Users_GetGroups");
        public List<Tables.Users> Users_GetUsersInGroup(string Group_Name) => this.Rows<Tables.Users>("Users_GetUsersInGroup", Group_Name);
        public void Users_CreateGroup(string Group_Name) => this.Call("Users_CreateGroup", Group_Name);

        /// <summary>Adds or updates the user; its groups become those of Groups_Xml, &lt;groups&gt;&lt;group&gt;name&lt;/group&gt;…&lt;/groups&gt;.</summary>
        public void Users_CreateOrUpdateUser(string User_Name, string Display_Name, string Email_Address, string Groups_Xml) => this.Call("Users_CreateOrUpdateUser", User_Name, Display_Name, Email_Address, Groups_Xml);
        public void Users_DeleteUser(string User_Name) => this.Call("Users_DeleteUser", User_Name);
        public void Users_DeleteGroup(string Group_Name) => this.Call("Users_DeleteGroup", Group_Name);

        /// <summary>
        /// Reads the sets in the order the routine emits them, Users first and then UserGroups.
        /// Swapping the two Read calls would map each set onto the wrong row type. ToList reads
        /// each set to its end before the next Read starts.
        /// </summary>
        private static Outputs.Users_GetUsers ReadUsers(Privobex.Data.StrongDataReader sets) => new()
        {
            Users = sets.Read<Tables.Users>().ToList(),
            UserGroups = sets.Read<UserGroups>().ToList()
        };
    }
}
