/*
 * Keeps a per-resource record of the builds a CI server reports and reads it back. The lookups
 * pass the resource id and filters to Rows or RowsAsync and take the first row where one build is
 * wanted. The update turns the CIBuildInfo items into one JSON array and sends it to CallAsync
 * together with the resource id, so the procedure receives the whole list in a single argument.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Extensibility.CIServers;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    /// <summary>
    /// Builds are found by resource and by the CI server's own string id, not by a BuildMaster
    /// build id; null when no row matches.
    /// </summary>
    public static CIServerBuilds_Extended CIServerBuilds_GetBuild(int? secureResourceId, string ciBuildId) => Context.Default.CIServerBuilds_GetBuild(secureResourceId, ciBuildId);
    public static List<CIServerBuilds_Extended> CIServerBuilds_GetBuilds(int? secureResourceId, int? count) => Context.Default.CIServerBuilds_GetBuilds(secureResourceId, count);
    public static Task<List<CIServerBuilds_Extended>> CIServerBuilds_GetBuildsAsync(int? secureResourceId, int? count) => Context.Default.CIServerBuilds_GetBuildsAsync(secureResourceId, count);
    /// <summary>
    /// The JSON keys are the anonymous member names, such as Scope_Text or CIBuild_Id, so renaming
    /// one changes the key the procedure reads. A null list is sent as [] and a null Scope as an
    /// empty string: two builds, one without a scope, become a two-element array whose unscoped
    /// entry has Scope_Text "".
    /// </summary>
    public static Task CIServerBuilds_UpdateBuildsAsync(int secureResourceId, IEnumerable<CIBuildInfo> builds) => Context.Default.CIServerBuilds_UpdateBuildsAsync(secureResourceId, builds);

    partial class Context
    {
        public CIServerBuilds_Extended CIServerBuilds_GetBuild(int? secureResourceId, string ciBuildId) => this.Rows<CIServerBuilds_Extended>("CIServerBuilds_GetBuild", secureResourceId, ciBuildId).FirstOrDefault();
        /// <summary>Newest first; count caps the list.</summary>
        public List<CIServerBuilds_Extended> CIServerBuilds_GetBuilds(int? secureResourceId, int? count) => this.Rows<CIServerBuilds_Extended>("CIServerBuilds_GetBuilds", secureResourceId, count);
        /// <summary>
        /// Async form of the build list; count is passed through, and a null count goes to the
        /// procedure as null.
        /// </summary>
        public Task<List<CIServerBuilds_Extended>> CIServerBuilds_GetBuildsAsync(int? secureResourceId, int? count) => this.RowsAsync<CIServerBuilds_Extended>("CIServerBuilds_GetBuilds", secureResourceId, count);
        /// <summary>Records the builds as the CI server lists them now; a build already recorded keeps the BuildMaster build it was imported as.</summary>
        public Task CIServerBuilds_UpdateBuildsAsync(int secureResourceId, IEnumerable<CIBuildInfo> builds)
            => this.CallAsync("CIServerBuilds_UpdateBuilds", secureResourceId, JsonSerializer.Serialize((builds ?? []).Select(b => new
            {
                Scope_Text = b.Scope ?? string.Empty,
                CIBuild_Id = b.Id,
                CIBuild_Number = b.Number,
                CIBuild_Url = b.Url,
                CIBuild_Date = b.Date,
                Status_Text = b.Status
            })));
    }
}
