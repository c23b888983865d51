/*
 * Thin data access for build containers: each static DB method forwards its arguments unchanged to
 * the same-named method on Context.Default. Each Context method names one stored procedure and
 * either reads rows or runs it without a result.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    /// <summary>
    /// A null ApplicationId is forwarded as null, which the Context summary reads as "all
    /// containers".
    /// </summary>
    public static List<BuildContainers> Containers_GetContainers(int? ApplicationId = null) => Context.Default.Containers_GetContainers(ApplicationId);
    /// <summary>
    /// Completes when the procedure call finishes and yields no id, so a caller that needs the new
    /// container must read it back with Containers_GetContainers.
    /// </summary>
    public static Task Containers_CreateContainerAsync(string repositoryName, string secureResourceName, string tagName, int buildId, string imageDigest)
        => Context.Default.Containers_CreateContainerAsync(repositoryName, secureResourceName, tagName, buildId, imageDigest);
    /// <summary>
    /// Nothing is returned, so a caller cannot tell from this call whether a row was removed.
    /// </summary>
    public static void Containers_DeleteContainer(int containerId) => Context.Default.Containers_DeleteContainer(containerId);

    partial class Context
    {
        /// <summary>The containers attached to the application's builds (all, without one), newest first.</summary>
        public List<BuildContainers> Containers_GetContainers(int? ApplicationId = null) => this.Rows<BuildContainers>("Containers_GetContainers", ApplicationId);
        /// <summary>Attaches the image to the build; the same repository tag twice is refused (unique_violation).</summary>
        public Task Containers_CreateContainerAsync(string repositoryName, string secureResourceName, string tagName, int buildId, string imageDigest)
            => this.CallAsync("Containers_CreateContainer", repositoryName, secureResourceName, tagName, buildId, imageDigest);
        /// <summary>
        /// Runs Containers_DeleteContainer synchronously with the id as its only argument.
        /// </summary>
        public void Containers_DeleteContainer(int containerId) => this.Call("Containers_DeleteContainer", containerId);
    }
}
