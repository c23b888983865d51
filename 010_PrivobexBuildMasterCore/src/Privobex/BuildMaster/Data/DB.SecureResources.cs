/*
 * Looks up, lists, saves and deletes secure resources through named database procedures. Most
 * operations have a synchronous and an asynchronous form that call the same procedure with the
 * same arguments, passed by position. The static DB members forward to Context.Default. Single-row
 * lookups keep the first row returned and yield null when there is none, so which resource wins a
 * name lookup depends on the row order the procedure produces. Saving returns the resource's id
 * and creates a new resource when no id is given.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    /// <summary>
    /// Gives null when no resource has this id.
    /// </summary>
    public static SecureResources SecureResources_GetSecureResource(int? secureResourceId) => Context.Default.SecureResources_GetSecureResource(secureResourceId);
    /// <summary>
    /// The application and the type default to null, so a call with only a name does not narrow the
    /// lookup by type.
    /// </summary>
    public static SecureResources SecureResources_GetSecureResourceByName(string secureResourceName, int? applicationId = null, string ResourceType_Code = null) => Context.Default.SecureResources_GetSecureResourceByName(secureResourceName, applicationId, ResourceType_Code);
    public static Task<SecureResources> SecureResources_GetSecureResourceByNameAsync(string secureResourceName, int? applicationId = null, string ResourceType_Code = null) => Context.Default.SecureResources_GetSecureResourceByNameAsync(secureResourceName, applicationId, ResourceType_Code);
    /// <summary>
    /// With applicationId left at null, every resource is returned rather than only those one
    /// application can use.
    /// </summary>
    public static List<SecureResources> SecureResources_GetSecureResources(int? applicationId = null) => Context.Default.SecureResources_GetSecureResources(applicationId);
    public static Task<List<SecureResources>> SecureResources_GetSecureResourcesAsync(int? applicationId = null) => Context.Default.SecureResources_GetSecureResourcesAsync(applicationId);
    /// <summary>
    /// credentialName and secureResourceId are optional. Leaving the id at null creates a new
    /// resource instead of updating one.
    /// </summary>
    public static int? SecureResources_CreateOrUpdateSecureResource(string secureResourceName, string description, int? applicationId, string secureResourceType_Code, string configuration_Xml, string credentialName = null, int? secureResourceId = null)
        => Context.Default.SecureResources_CreateOrUpdateSecureResource(secureResourceName, description, applicationId, secureResourceType_Code, configuration_Xml, credentialName, secureResourceId);
    /// <summary>
    /// Awaitable form of the save, with the same defaults and argument order.
    /// </summary>
    public static Task<int?> SecureResources_CreateOrUpdateSecureResourceAsync(string secureResourceName, string description, int? applicationId, string secureResourceType_Code, string configuration_Xml, string credentialName = null, int? secureResourceId = null)
        => Context.Default.SecureResources_CreateOrUpdateSecureResourceAsync(secureResourceName, description, applicationId, secureResourceType_Code, configuration_Xml, credentialName, secureResourceId);
    /// <summary>
    /// The nullable id is passed to the delete unchanged.
    /// </summary>
    public static void SecureResources_DeleteSecureResource(int? secureResourceId) => Context.Default.SecureResources_DeleteSecureResource(secureResourceId);
    public static Task SecureResources_DeleteSecureResourceAsync(int? secureResourceId) => Context.Default.SecureResources_DeleteSecureResourceAsync(secureResourceId);

    partial class Context
    {
        /// <summary>
        /// FirstOrDefault keeps only the first row, so an id that matches nothing gives null
        /// instead of throwing.
        /// </summary>
        public SecureResources SecureResources_GetSecureResource(int? secureResourceId) => this.Rows<SecureResources>("SecureResources_GetSecureResource", secureResourceId).FirstOrDefault();
        /// <summary>The application's own resource of that name before a global one; the type narrows it when given.</summary>
        public SecureResources SecureResources_GetSecureResourceByName(string secureResourceName, int? applicationId = null, string ResourceType_Code = null)
            => this.Rows<SecureResources>("SecureResources_GetSecureResourceByName", secureResourceName, applicationId, ResourceType_Code).FirstOrDefault();
        /// <summary>
        /// The row list is awaited first and then narrowed, so the same first-row rule as the
        /// synchronous lookup applies, including the preference for the application's own resource.
        /// </summary>
        public async Task<SecureResources> SecureResources_GetSecureResourceByNameAsync(string secureResourceName, int? applicationId = null, string ResourceType_Code = null)
            => (await this.RowsAsync<SecureResources>("SecureResources_GetSecureResourceByName", secureResourceName, applicationId, ResourceType_Code)).FirstOrDefault();
        /// <summary>Every resource, or those an application can use (its own and the global ones).</summary>
        public List<SecureResources> SecureResources_GetSecureResources(int? applicationId = null) => this.Rows<SecureResources>("SecureResources_GetSecureResources", applicationId);
        /// <summary>
        /// Calls the same procedure as the synchronous list, so both forms return the same rows for
        /// the same applicationId.
        /// </summary>
        public Task<List<SecureResources>> SecureResources_GetSecureResourcesAsync(int? applicationId = null) => this.RowsAsync<SecureResources>("SecureResources_GetSecureResources", applicationId);

        /// <summary>A new resource when no id is given; returns its id. A name already used in the same application (or globally) is refused by the unique index.</summary>
        public int? SecureResources_CreateOrUpdateSecureResource(string secureResourceName, string description, int? applicationId, string secureResourceType_Code, string configuration_Xml, string credentialName = null, int? secureResourceId = null)
            => this.Scalar<int?>("SecureResources_CreateOrUpdateSecureResource", secureResourceName, description, applicationId, secureResourceType_Code, configuration_Xml, credentialName, secureResourceId);
        /// <summary>
        /// Mirrors the synchronous save. Values go by position, so the argument order must match
        /// the synchronous call's exactly.
        /// </summary>
        public Task<int?> SecureResources_CreateOrUpdateSecureResourceAsync(string secureResourceName, string description, int? applicationId, string secureResourceType_Code, string configuration_Xml, string credentialName = null, int? secureResourceId = null)
            => this.ScalarAsync<int?>("SecureResources_CreateOrUpdateSecureResource", secureResourceName, description, applicationId, secureResourceType_Code, configuration_Xml, credentialName, secureResourceId);

        /// <summary>
        /// Deletes through the same procedure as the awaitable form below it.
        /// </summary>
        public void SecureResources_DeleteSecureResource(int? secureResourceId) => this.Call("SecureResources_DeleteSecureResource", secureResourceId);
        /// <summary>
        /// Awaitable form of the delete, calling the same procedure with the same id.
        /// </summary>
        public Task SecureResources_DeleteSecureResourceAsync(int? secureResourceId) => this.CallAsync("SecureResources_DeleteSecureResource", secureResourceId);
    }
}
