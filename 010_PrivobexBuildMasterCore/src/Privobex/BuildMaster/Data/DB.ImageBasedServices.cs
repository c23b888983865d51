/*
 * Stores image-based service definitions: create or update by an optional id, delete by id, and
 * list them. The static DB methods forward to Context.Default, and each Context method passes a
 * call name and its arguments in parameter order.
 */
namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static void ImageBasedServices_CreateOrUpdateImageBasedService(int? id, string name, string repositoryName, string tagFilter, string credentialName, string capabilities)
        => Context.Default.ImageBasedServices_CreateOrUpdateImageBasedService(id, name, repositoryName, tagFilter, credentialName, capabilities);
    public static void ImageBasedServices_DeleteImageBasedService(int? id) => Context.Default.ImageBasedServices_DeleteImageBasedService(id);
    /// <summary>
    /// Returns the rows as a list; there is no filter parameter.
    /// </summary>
    public static System.Collections.Generic.List<Tables.ImageBasedServices> ImageBasedServices_GetImageBasedServices() => Context.Default.ImageBasedServices_GetImageBasedServices();

    partial class Context
    {
        /// <summary>Creates (no id) or updates the service; a duplicate name is refused.</summary>
        public void ImageBasedServices_CreateOrUpdateImageBasedService(int? id, string name, string repositoryName, string tagFilter, string credentialName, string capabilities)
            => this.Call("ImageBasedServices_CreateOrUpdateImageBasedService", id, name, repositoryName, tagFilter, credentialName, capabilities);
        /// <summary>
        /// id is nullable and passed through unchanged; none of the calls in this file has an async
        /// form.
        /// </summary>
        public void ImageBasedServices_DeleteImageBasedService(int? id) => this.Call("ImageBasedServices_DeleteImageBasedService", id);
        public System.Collections.Generic.List<Tables.ImageBasedServices> ImageBasedServices_GetImageBasedServices() => this.Rows<Tables.ImageBasedServices>("ImageBasedServices_GetImageBasedServices");
    }
}
