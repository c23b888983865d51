/*
 * Reads and changes releases together with their deployables, configuration file versions, target
 * dates and notes. The static DB methods forward to Context.Default, and each Context method
 * passes its arguments to a named routine. Lists come from Rows or RowsAsync, and single records
 * are taken as the first row. The full release view comes from Sets, which yields two result sets
 * read one after the other into Outputs.Releases_GetRelease. Synchronous and asynchronous twins
 * call the same routine, and some of them fill positions the caller cannot set, such as a null
 * deployable filter or a null cancel reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    /// <summary>
    /// Each filter defaults to null and is forwarded as given.
    /// </summary>
    public static List<Releases_Extended> Releases_GetReleases(int? applicationId = null, string releaseStatus_Code = null, string pipelineName = null, string deployableName = null, int? maxCount = null)
        => Context.Default.Releases_GetReleases(applicationId, releaseStatus_Code, pipelineName, deployableName, maxCount);
    /// <summary>
    /// Has no deployable filter, because the Context method fills that position with null.
    /// </summary>
    public static Task<List<Releases_Extended>> Releases_GetReleasesAsync(int? applicationId = null, string releaseStatus = null, string pipeline = null, int? maxCount = null)
        => Context.Default.Releases_GetReleasesAsync(applicationId, releaseStatus, pipeline, maxCount);
    public static List<Releases_Slim> Releases_GetReleasesSlim(int? applicationId, string releaseStatus = null, int? maxCount = null, int? environmentId = null)
        => Context.Default.Releases_GetReleasesSlim(applicationId, releaseStatus, maxCount, environmentId);
    public static Task<List<Releases_Slim>> Releases_GetReleasesSlimAsync(int? applicationId, string releaseStatus = null, int? maxCount = null, int? environmentId = null)
        => Context.Default.Releases_GetReleasesSlimAsync(applicationId, releaseStatus, maxCount, environmentId);
    /// <summary>
    /// Looks a release up by application and release number; a number with no match gives the
    /// default, as in the Context method.
    /// </summary>
    public static Releases_Slim Releases_GetReleaseSlim(int? applicationId, string releaseNumber) => Context.Default.Releases_GetReleaseSlim(applicationId, releaseNumber);
    public static Task<Releases_Slim> Releases_GetReleaseSlimAsync(int? applicationId, string releaseNumber) => Context.Default.Releases_GetReleaseSlimAsync(applicationId, releaseNumber);
    /// <summary>
    /// Looks the release up by its id alone, without the application.
    /// </summary>
    public static Releases_Slim Releases_GetReleaseSlimById(int? releaseId) => Context.Default.Releases_GetReleaseSlimById(releaseId);
    public static Releases_Extended Releases_GetReleaseById(int? releaseId) => Context.Default.Releases_GetReleaseById(releaseId);
    public static Task<Releases_Extended> Releases_GetReleaseByIdAsync(int? releaseId) => Context.Default.Releases_GetReleaseByIdAsync(releaseId);
    /// <summary>
    /// Returns both result sets of the release view through Outputs.Releases_GetRelease.
    /// </summary>
    public static Outputs.Releases_GetRelease Releases_GetRelease(int? applicationId, string releaseNumber) => Context.Default.Releases_GetRelease(applicationId, releaseNumber);
    public static List<ReleaseDeployables_Extended> Releases_GetReleaseDeployables(int? applicationId, int? releaseId = null) => Context.Default.Releases_GetReleaseDeployables(applicationId, releaseId);
    /// <summary>
    /// The deployables argument is JSON array text built by the caller; this method passes it on
    /// without checking it.
    /// </summary>
    public static void Releases_SetReleaseDeployables(int releaseId, string deployables) => Context.Default.Releases_SetReleaseDeployables(releaseId, deployables);

    /// <summary>
    /// The parameter names here are PascalCase, unlike most methods in this file, so callers using
    /// named arguments must match them exactly.
    /// </summary>
    public static void Releases_CreateOrUpdateRelease(int? ApplicationId, string Release_Number, string Pipeline_Name, string Release_Name) => Context.Default.Releases_CreateOrUpdateRelease(ApplicationId, Release_Number, Pipeline_Name, Release_Name);
    /// <summary>
    /// The reason text is passed on; the asynchronous Context variant sends null in its place.
    /// </summary>
    public static void Releases_CancelRelease(int? applicationId, string releaseNumber, string reason) => Context.Default.Releases_CancelRelease(applicationId, releaseNumber, reason);
    public static Task Releases_UnCancelReleaseAsync(int? applicationId, string releaseNumber) => Context.Default.Releases_UnCancelReleaseAsync(applicationId, releaseNumber);
    public static Task Releases_PurgeReleaseDataAsync(int? applicationId, string releaseNumber) => Context.Default.Releases_PurgeReleaseDataAsync(applicationId, releaseNumber);
    public static void Releases_ResequenceRelease(int? applicationId, string releaseNumber, int newSequence) => Context.Default.Releases_ResequenceRelease(applicationId, releaseNumber, newSequence);
    /// <summary>
    /// Git and CI info are set by release id, unlike cancel and purge, which take the application
    /// id and release number.
    /// </summary>
    public static void Releases_SetGitInfo(int releaseId, string repositoryName, string branchName) => Context.Default.Releases_SetGitInfo(releaseId, repositoryName, branchName);
    public static void Releases_SetCIInfo(int releaseId, string projectName, string scopeName) => Context.Default.Releases_SetCIInfo(releaseId, projectName, scopeName);
    public static void Releases_SetConfigurationFileVersion(int? applicationId, string releaseNumber, int configurationFileId, int? versionNumber) => Context.Default.Releases_SetConfigurationFileVersion(applicationId, releaseNumber, configurationFileId, versionNumber);

    /// <summary>
    /// Returns all target dates of one release as a list.
    /// </summary>
    public static List<ReleaseTargetDates> Releases_GetReleaseTargetDates(int? releaseId) => Context.Default.Releases_GetReleaseTargetDates(releaseId);
    public static void Releases_CreateOrUpdateReleaseTargetDate(int Release_Id, string Target_Name, DateTime? Start_Date, DateTime? End_Date, int? ReleaseTargetDate_Id)
        => Context.Default.Releases_CreateOrUpdateReleaseTargetDate(Release_Id, Target_Name, Start_Date, End_Date, ReleaseTargetDate_Id);
    public static void Releases_DeleteReleaseTargetDate(int releaseTargetDateId) => Context.Default.Releases_DeleteReleaseTargetDate(releaseTargetDateId);

    /// <summary>
    /// A note is addressed by release id and sequence number; both are nullable and forwarded as
    /// given.
    /// </summary>
    public static ReleaseNotes_Extended Releases_GetReleaseNote(int? releaseId, int? sequenceNumber) => Context.Default.Releases_GetReleaseNote(releaseId, sequenceNumber);
    /// <summary>
    /// A null sequence number creates a new note; the build id is nullable and forwarded as given.
    /// </summary>
    public static void Releases_CreateOrUpdateReleaseNote(int releaseId, string notesText, int? buildId, int? sequenceNumber) => Context.Default.Releases_CreateOrUpdateReleaseNote(releaseId, notesText, buildId, sequenceNumber);
    public static void Releases_DeleteReleaseNote(int? releaseId, int? sequenceNumber) => Context.Default.Releases_DeleteReleaseNote(releaseId, sequenceNumber);

    partial class Outputs
    {
        /// <summary>The release (one row, or none) and its configuration file versions.</summary>
        public sealed class Releases_GetRelease
        {
            /// <summary>
            /// Rows of the first result set; a release that does not exist leaves this list empty,
            /// so callers should not assume it has an element.
            /// </summary>
            public List<Releases_Extended> Releases_Extended { get; init; }
            /// <summary>
            /// Rows of the second result set, holding the release's configuration file versions;
            /// the list is empty when there are none.
            /// </summary>
            public List<ReleaseConfigurationFiles> ReleaseConfigurationFiles { get; init; }
        }
    }

    partial class Context
    {
        /// <summary>Latest release first; an empty status, pipeline or deployable filters nothing.</summary>
        public List<Releases_Extended> Releases_GetReleases(int? applicationId = null, string releaseStatus_Code = null, string pipelineName = null, string deployableName = null, int? maxCount = null)
            => this.Rows<Releases_Extended>("Releases_GetReleases", applicationId, releaseStatus_Code, pipelineName, deployableName, maxCount);
        /// <summary>
        /// Fills the deployable filter with null, so this overload cannot filter by deployable; the
        /// other arguments keep their positions.
        /// </summary>
        public Task<List<Releases_Extended>> Releases_GetReleasesAsync(int? applicationId = null, string releaseStatus = null, string pipeline = null, int? maxCount = null)
            => this.RowsAsync<Releases_Extended>("Releases_GetReleases", applicationId, releaseStatus, pipeline, null, maxCount);

        /// <summary>Latest release first; with an environment, only the releases deployed there.</summary>
        public List<Releases_Slim> Releases_GetReleasesSlim(int? applicationId, string releaseStatus = null, int? maxCount = null, int? environmentId = null)
            => this.Rows<Releases_Slim>("Releases_GetReleasesSlim", applicationId, releaseStatus, maxCount, environmentId);
        /// <summary>
        /// Asynchronous twin of the slim list, with the same routine and argument order.
        /// </summary>
        public Task<List<Releases_Slim>> Releases_GetReleasesSlimAsync(int? applicationId, string releaseStatus = null, int? maxCount = null, int? environmentId = null)
            => this.RowsAsync<Releases_Slim>("Releases_GetReleasesSlim", applicationId, releaseStatus, maxCount, environmentId);
        /// <summary>
        /// First row, or the default (null for a class) when no release has that number in the
        /// application.
        /// </summary>
        public Releases_Slim Releases_GetReleaseSlim(int? applicationId, string releaseNumber) => this.Rows<Releases_Slim>("Releases_GetReleaseSlim", applicationId, releaseNumber).FirstOrDefault();
        /// <summary>
        /// Awaits the full row list before taking the first row, so the async form gives the same
        /// result as the synchronous one.
        /// </summary>
        public async Task<Releases_Slim> Releases_GetReleaseSlimAsync(int? applicationId, string releaseNumber) => (await this.RowsAsync<Releases_Slim>("Releases_GetReleaseSlim", applicationId, releaseNumber)).FirstOrDefault();
        public Releases_Slim Releases_GetReleaseSlimById(int? releaseId) => this.Rows<Releases_Slim>("Releases_GetReleaseSlimById", releaseId).FirstOrDefault();
        public async Task<Releases_Slim> Releases_GetReleaseSlimByIdAsync(int? releaseId) => (await this.RowsAsync<Releases_Slim>("Releases_GetReleaseSlimById", releaseId)).FirstOrDefault();
        /// <summary>
        /// Looks the release up by id alone; the result is the first row, or the default when the
        /// id is unknown.
        /// </summary>
        public Releases_Extended Releases_GetReleaseById(int? releaseId) => this.Rows<Releases_Extended>("Releases_GetReleaseById", releaseId).FirstOrDefault();
        public async Task<Releases_Extended> Releases_GetReleaseByIdAsync(int? releaseId) => (await this.RowsAsync<Releases_Extended>("Releases_GetReleaseById", releaseId)).FirstOrDefault();

        /// <summary>
        /// The two Read calls on the same reader run in a fixed order, release rows first and
        /// configuration files second. Each set is listed with ToList before the object is built.
        /// </summary>
        public Outputs.Releases_GetRelease Releases_GetRelease(int? applicationId, string releaseNumber)
        {
            // Sets returns one reader over the routine's results, and the two Read calls below
            // consume it.
            var sets = this.Sets("Releases_GetRelease", applicationId, releaseNumber);
            return new Outputs.Releases_GetRelease
            {
                Releases_Extended = sets.Read<Releases_Extended>().ToList(),
                ReleaseConfigurationFiles = sets.Read<ReleaseConfigurationFiles>().ToList()
            };
        }

        /// <summary>The deployables of every release of the application, or of the one release given.</summary>
        public List<ReleaseDeployables_Extended> Releases_GetReleaseDeployables(int? applicationId, int? releaseId = null) => this.Rows<ReleaseDeployables_Extended>("Releases_GetReleaseDeployables", applicationId, releaseId);
        /// <summary>
        /// Asynchronous twin of the deployables list, with the same routine and arguments.
        /// </summary>
        public Task<List<ReleaseDeployables_Extended>> Releases_GetReleaseDeployablesAsync(int? applicationId, int? releaseId = null) => this.RowsAsync<ReleaseDeployables_Extended>("Releases_GetReleaseDeployables", applicationId, releaseId);
        /// <summary>The release's deployables become those of the JSON array of {Deployable_Id, Referenced_Release_Number}.</summary>
        public void Releases_SetReleaseDeployables(int releaseId, string deployables) => this.Call("Releases_SetReleaseDeployables", releaseId, deployables);

        /// <summary>A new release (next sequence, Active) or, for an existing number, its pipeline and name.</summary>
        public void Releases_CreateOrUpdateRelease(int? ApplicationId, string Release_Number, string Pipeline_Name, string Release_Name) => this.Call("Releases_CreateOrUpdateRelease", ApplicationId, Release_Number, Pipeline_Name, Release_Name);
        public void Releases_CancelRelease(int? applicationId, string releaseNumber, string reason) => this.Call("Releases_CancelRelease", applicationId, releaseNumber, reason);
        /// <summary>
        /// Cancels with a null reason; otherwise it calls the same routine as the synchronous
        /// cancel.
        /// </summary>
        public Task Releases_CancelReleaseAsync(int? applicationId, string releaseNumber) => this.CallAsync("Releases_CancelRelease", applicationId, releaseNumber, null);
        public Task Releases_UnCancelReleaseAsync(int? applicationId, string releaseNumber) => this.CallAsync("Releases_UnCancelRelease", applicationId, releaseNumber);
        /// <summary>Deletes the release with its builds, promotions, executions, notes, variables and dates.</summary>
        public Task Releases_PurgeReleaseDataAsync(int? applicationId, string releaseNumber) => this.CallAsync("Releases_PurgeReleaseData", applicationId, releaseNumber);
        /// <summary>Moves the release to the sequence given; those between shift by one.</summary>
        public void Releases_ResequenceRelease(int? applicationId, string releaseNumber, int newSequence) => this.Call("Releases_ResequenceRelease", applicationId, releaseNumber, newSequence);
        /// <summary>
        /// Records the repository and branch on the release; the async form below calls the same
        /// routine.
        /// </summary>
        public void Releases_SetGitInfo(int releaseId, string repositoryName, string branchName) => this.Call("Releases_SetGitInfo", releaseId, repositoryName, branchName);
        public Task Releases_SetGitInfoAsync(int releaseId, string repositoryName, string branchName) => this.CallAsync("Releases_SetGitInfo", releaseId, repositoryName, branchName);
        /// <summary>
        /// Follows the same pattern for the project and scope names, again with a synchronous and
        /// an asynchronous form.
        /// </summary>
        public void Releases_SetCIInfo(int releaseId, string projectName, string scopeName) => this.Call("Releases_SetCIInfo", releaseId, projectName, scopeName);
        public Task Releases_SetCIInfoAsync(int releaseId, string projectName, string scopeName) => this.CallAsync("Releases_SetCIInfo", releaseId, projectName, scopeName);
        /// <summary>A null version takes the file out of the release.</summary>
        public void Releases_SetConfigurationFileVersion(int? applicationId, string releaseNumber, int configurationFileId, int? versionNumber) => this.Call("Releases_SetConfigurationFileVersion", applicationId, releaseNumber, configurationFileId, versionNumber);

        /// <summary>
        /// Returns every target date of the release as the routine returns them.
        /// </summary>
        public List<ReleaseTargetDates> Releases_GetReleaseTargetDates(int? releaseId) => this.Rows<ReleaseTargetDates>("Releases_GetReleaseTargetDates", releaseId);
        /// <summary>By id; without one, the release's date of that name, or a new date. A missing end is the start.</summary>
        public void Releases_CreateOrUpdateReleaseTargetDate(int Release_Id, string Target_Name, DateTime? Start_Date, DateTime? End_Date, int? ReleaseTargetDate_Id)
            => this.Call("Releases_CreateOrUpdateReleaseTargetDate", Release_Id, Target_Name, Start_Date, End_Date, ReleaseTargetDate_Id);
        /// <summary>
        /// Deletes by the target date's own id, not by release and name.
        /// </summary>
        public void Releases_DeleteReleaseTargetDate(int releaseTargetDateId) => this.Call("Releases_DeleteReleaseTargetDate", releaseTargetDateId);

        /// <summary>
        /// First row, or the default when the release has no note at that sequence number.
        /// </summary>
        public ReleaseNotes_Extended Releases_GetReleaseNote(int? releaseId, int? sequenceNumber) => this.Rows<ReleaseNotes_Extended>("Releases_GetReleaseNote", releaseId, sequenceNumber).FirstOrDefault();
        /// <summary>Without a sequence number, a new note after the release's last.</summary>
        public void Releases_CreateOrUpdateReleaseNote(int releaseId, string notesText, int? buildId, int? sequenceNumber) => this.Call("Releases_CreateOrUpdateReleaseNote", releaseId, notesText, buildId, sequenceNumber);
        /// <summary>
        /// Both keys are nullable and forwarded as given.
        /// </summary>
        public void Releases_DeleteReleaseNote(int? releaseId, int? sequenceNumber) => this.Call("Releases_DeleteReleaseNote", releaseId, sequenceNumber);
    }
}

