/*
 * Lists, fetches, records and deletes build artifacts. The static DB methods forward to
 * Context.Default, and the Context methods call stored procedures; apart from the list read, they
 * are async. Fetch, record and delete all address an artifact by its build id together with its
 * name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static List<BuildArtifacts_Extended> Artifacts_GetArtifacts(int? applicationId = null, string releaseNumber = null, string buildNumber = null, int? rowsCount = null)
        => Context.Default.Artifacts_GetArtifacts(applicationId, releaseNumber, buildNumber, rowsCount);
    public static Task<BuildArtifacts_Extended> Artifacts_GetArtifactByBuildIdAsync(int buildId, string artifactName) => Context.Default.Artifacts_GetArtifactByBuildIdAsync(buildId, artifactName);
    public static Task Artifacts_CreateOrUpdateArtifactAsync(int buildId, string artifactName, string artifactPath, int? executionId) => Context.Default.Artifacts_CreateOrUpdateArtifactAsync(buildId, artifactName, artifactPath, executionId);
    public static Task Artifacts_DeleteArtifactAsync(int buildId, string artifactName) => Context.Default.Artifacts_DeleteArtifactAsync(buildId, artifactName);

    partial class Context
    {
        /// <summary>Artifacts, newest first; null filters match any, a null count returns all.</summary>
        public List<BuildArtifacts_Extended> Artifacts_GetArtifacts(int? applicationId = null, string releaseNumber = null, string buildNumber = null, int? rowsCount = null)
            => this.Rows<BuildArtifacts_Extended>("Artifacts_GetArtifacts", applicationId, releaseNumber, buildNumber, rowsCount);
        /// <summary>
        /// Awaits the rows before FirstOrDefault, giving null when the build has no artifact of
        /// that name.
        /// </summary>
        public async Task<BuildArtifacts_Extended> Artifacts_GetArtifactByBuildIdAsync(int buildId, string artifactName)
            => (await this.RowsAsync<BuildArtifacts_Extended>("Artifacts_GetArtifactByBuildId", buildId, artifactName)).FirstOrDefault();
        /// <summary>
        /// executionId may be null and is passed as given, alongside the path.
        /// </summary>
        public Task Artifacts_CreateOrUpdateArtifactAsync(int buildId, string artifactName, string artifactPath, int? executionId)
            => this.CallAsync("Artifacts_CreateOrUpdateArtifact", buildId, artifactName, artifactPath, executionId);
        public Task Artifacts_DeleteArtifactAsync(int buildId, string artifactName) => this.CallAsync("Artifacts_DeleteArtifact", buildId, artifactName);
    }
}
