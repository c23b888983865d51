/*
 * Lists, reads, creates or changes, and deletes application groups, each of which may name a
 * parent group. The static DB methods forward to Context.Default, and the Context methods hand
 * their arguments in order to stored procedures. The list comes in a blocking form and a
 * Task-returning form that call the same procedure.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static List<ApplicationGroups> ApplicationGroups_GetApplicationGroups() => Context.Default.ApplicationGroups_GetApplicationGroups();
    public static Task<List<ApplicationGroups>> ApplicationGroups_GetApplicationGroupsAsync() => Context.Default.ApplicationGroups_GetApplicationGroupsAsync();
    public static ApplicationGroups ApplicationGroups_GetApplicationGroup(int? applicationGroupId) => Context.Default.ApplicationGroups_GetApplicationGroup(applicationGroupId);
    public static void ApplicationGroups_CreateOrUpdateApplicationGroup(int? applicationGroupId, string applicationGroupName, string applicationGroupDescription, int? parentGroupId) => Context.Default.ApplicationGroups_CreateOrUpdateApplicationGroup(applicationGroupId, applicationGroupName, applicationGroupDescription, parentGroupId);
    public static void ApplicationGroups_DeleteApplicationGroup(int applicationGroupId) => Context.Default.ApplicationGroups_DeleteApplicationGroup(applicationGroupId);

    partial class Context
    {
        public List<ApplicationGroups> ApplicationGroups_GetApplicationGroups() => this.Rows<ApplicationGroups>("ApplicationGroups_GetApplicationGroups");
        /// <summary>
        /// Same procedure as the blocking list, read through RowsAsync so the caller can await it.
        /// </summary>
        public Task<List<ApplicationGroups>> ApplicationGroups_GetApplicationGroupsAsync() => this.RowsAsync<ApplicationGroups>("ApplicationGroups_GetApplicationGroups");
        /// <summary>
        /// Returns the first row the procedure gives for the nullable id, or null when it gives
        /// none.
        /// </summary>
        public ApplicationGroups ApplicationGroups_GetApplicationGroup(int? applicationGroupId) => this.Rows<ApplicationGroups>("ApplicationGroups_GetApplicationGroup", applicationGroupId).FirstOrDefault();
        /// <summary>
        /// Returns nothing, so a caller that needs the group's id afterwards has to read it back,
        /// for example from ApplicationGroups_GetApplicationGroups.
        /// </summary>
        public void ApplicationGroups_CreateOrUpdateApplicationGroup(int? applicationGroupId, string applicationGroupName, string applicationGroupDescription, int? parentGroupId) => this.Call("ApplicationGroups_CreateOrUpdateApplicationGroup", applicationGroupId, applicationGroupName, applicationGroupDescription, parentGroupId);
        public void ApplicationGroups_DeleteApplicationGroup(int applicationGroupId) => this.Call("ApplicationGroups_DeleteApplicationGroup", applicationGroupId);

        /// <summary>The id of the group of that name (a new group if none has it); null for a blank name.</summary>
        public int? ApplicationGroups_GetOrCreateApplicationGroup(string applicationGroupName, int? parentGroupId = null) => this.Scalar<int?>("ApplicationGroups_GetOrCreateApplicationGroup", applicationGroupName, parentGroupId);
    }
}
