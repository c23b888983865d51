/*
 * Turns build, note, promotion and execution work into single database calls. Each static DB
 * method forwards its arguments unchanged to the same-named method on Context.Default. Each
 * Context method hands a procedure name and its arguments, in order, to Rows, RowsAsync, Call,
 * CallAsync or ScalarAsync. Lookups of one record take the first row of the returned list, so an
 * id that matches nothing gives null. Sync and async variants name the same procedure with the
 * same argument list, so a change to one has to be made in the other too.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    /// <summary>
    /// The nullable id goes through to Rows unchanged, so a null id reaches the procedure as a null
    /// argument instead of being rejected on this side.
    /// </summary>
    public static Builds_Extended Builds_GetBuildById(int? buildId) => Context.Default.Builds_GetBuildById(buildId);
    /// <summary>
    /// Awaits the same Builds_GetBuildById procedure as the sync lookup, so both return the same
    /// build for the same id.
    /// </summary>
    public static Task<Builds_Extended> Builds_GetBuildByIdAsync(int? buildId) => Context.Default.Builds_GetBuildByIdAsync(buildId);
    /// <summary>
    /// A null releaseNumber is not a wildcard here; per the Context summary it selects among builds
    /// outside any release. Passing null for an unknown release can therefore find a different
    /// build, or none.
    /// </summary>
    public static Builds_Extended Builds_GetBuild(int? applicationId, string releaseNumber, string buildNumber) => Context.Default.Builds_GetBuild(applicationId, releaseNumber, buildNumber);
    /// <summary>
    /// Every filter defaults to null, so DB.Builds_GetBuilds() with no arguments asks for every
    /// build of every application. Setting count to 10 limits the list to the ten newest.
    /// </summary>
    public static List<Builds_Extended> Builds_GetBuilds(int? applicationId = null, string releaseNumber = null, string buildStatus = null, int? count = null)
        => Context.Default.Builds_GetBuilds(applicationId, releaseNumber, buildStatus, count);
    /// <summary>
    /// The commit filter is raw bytes, not a hex string. branchName, hash and rowCount are optional
    /// and only narrow or cap the result.
    /// </summary>
    public static List<Builds_Extended> Builds_GetBuildsWithGitInfo(int? applicationId, string repositoryName, string branchName = null, byte[] hash = null, int? rowCount = null)
        => Context.Default.Builds_GetBuildsWithGitInfo(applicationId, repositoryName, branchName, hash, rowCount);
    /// <summary>
    /// Same five positional arguments as the sync form; the two must be kept in step.
    /// </summary>
    public static Task<List<Builds_Extended>> Builds_GetBuildsWithGitInfoAsync(int? applicationId, string repositoryName, string branchName = null, byte[] hash = null, int? rowCount = null)
        => Context.Default.Builds_GetBuildsWithGitInfoAsync(applicationId, repositoryName, branchName, hash, rowCount);
    /// <summary>
    /// buildId is a plain int here, unlike the nullable ids of the lookups above, so the caller
    /// always has to supply a concrete build to compare against.
    /// </summary>
    public static Builds_Extended Builds_GetPreviousDeployedBuild(int buildId) => Context.Default.Builds_GetPreviousDeployedBuild(buildId);

    /// <summary>
    /// A null pipelineName does not leave the pipeline as it was: per the Context summary the build
    /// falls back to its release's pipeline.
    /// </summary>
    public static void Builds_UpdateBuild(int buildId, string number, int? releaseId, string pipelineName) => Context.Default.Builds_UpdateBuild(buildId, number, releaseId, pipelineName);
    /// <summary>
    /// config is passed through as a plain string; nothing on this side parses or checks it.
    /// </summary>
    public static void Builds_SetBuildConfig(int buildId, string config) => Context.Default.Builds_SetBuildConfig(buildId, config);

    /// <summary>
    /// A build note is addressed by the pair buildId plus sequenceNumber, the same key that the
    /// create-or-update and delete calls below take.
    /// </summary>
    public static BuildNotes_Extended Builds_GetBuildNote(int? buildId, int? sequenceNumber) => Context.Default.Builds_GetBuildNote(buildId, sequenceNumber);
    /// <summary>
    /// A null sequenceNumber appends a note instead of editing one. To change an existing note,
    /// pass the sequence number read back from Builds_GetBuildNote.
    /// </summary>
    public static void Builds_CreateOrUpdateBuildNote(int? buildId, string notesText, int? sequenceNumber) => Context.Default.Builds_CreateOrUpdateBuildNote(buildId, notesText, sequenceNumber);
    public static void Builds_DeleteBuildNote(int? buildId, int? sequenceNumber) => Context.Default.Builds_DeleteBuildNote(buildId, sequenceNumber);

    /// <summary>
    /// Takes a plain int id and returns the first row, so an unknown promotion gives null.
    /// </summary>
    public static BuildPromotions_Extended Builds_GetPromotion(int promotionId) => Context.Default.Builds_GetPromotion(promotionId);
    /// <summary>
    /// promotionStatus is a string code. A non-null overrideReason is what records the completion
    /// as a manual override, so an ordinary completion leaves it null.
    /// </summary>
    public static void Builds_CompletePromotion(int promotionId, string promotionStatus, string overrideReason = null) => Context.Default.Builds_CompletePromotion(promotionId, promotionStatus, overrideReason);

    /// <summary>
    /// Only the first row for the execution id is kept; an unknown id gives null.
    /// </summary>
    public static PipelineStageTargetExecutions_Extended Builds_GetPipelineStageTargetExecution(int? executionId) => Context.Default.Builds_GetPipelineStageTargetExecution(executionId);
    public static Task<PipelineStageTargetExecutions_Extended> Builds_GetPipelineStageTargetExecutionAsync(int? executionId) => Context.Default.Builds_GetPipelineStageTargetExecutionAsync(executionId);
    /// <summary>
    /// Arguments reach the procedure by position, so these eight must keep this order in both the
    /// static and the Context method: applicationId, releaseNumber, buildNumber, buildId,
    /// stageName, count, status, environmentId.
    /// </summary>
    public static List<PipelineStageTargetExecutions_Extended> Builds_GetStageTargetExecutions(int? applicationId = null, string releaseNumber = null, string buildNumber = null, int? buildId = null, string stageName = null, int? count = null, string status = null, int? environmentId = null)
        => Context.Default.Builds_GetStageTargetExecutions(applicationId, releaseNumber, buildNumber, buildId, stageName, count, status, environmentId);
    /// <summary>
    /// Only the async build-execution lookup has a static wrapper; the sync
    /// Builds_GetBuildExecution can be reached only through a Context.
    /// </summary>
    public static Task<BuildExecutions_Extended> Builds_GetBuildExecutionAsync(int executionId) => Context.Default.Builds_GetBuildExecutionAsync(executionId);
    /// <summary>
    /// Same filter shape as the stage-target query above, without stageName and environmentId;
    /// count comes before status here as well.
    /// </summary>
    public static List<BuildExecutions_Extended> Builds_GetBuildExecutions(int? applicationId = null, string releaseNumber = null, string buildNumber = null, int? buildId = null, int? count = null, string status = null)
        => Context.Default.Builds_GetBuildExecutions(applicationId, releaseNumber, buildNumber, buildId, count, status);
    public static Task<BuildCompletionExecutions_Extended> Builds_GetBuildCompletionExecutionAsync(int executionId) => Context.Default.Builds_GetBuildCompletionExecutionAsync(executionId);
    /// <summary>
    /// Same six positional filters as Builds_GetBuildExecutions, but run against the
    /// build-completion procedure.
    /// </summary>
    public static List<BuildCompletionExecutions_Extended> Builds_GetBuildCompletionExecutions(int? applicationId = null, string releaseNumber = null, string buildNumber = null, int? buildId = null, int? count = null, string status = null)
        => Context.Default.Builds_GetBuildCompletionExecutions(applicationId, releaseNumber, buildNumber, buildId, count, status);

    /// <summary>
    /// Takes a plain int, so a purge always names exactly one build.
    /// </summary>
    public static void Builds_PurgeBuildData(int buildId) => Context.Default.Builds_PurgeBuildData(buildId);

    partial class Context
    {
        /// <summary>
        /// Rows returns a list and FirstOrDefault keeps its first element, so an unknown id yields
        /// null and any further rows are ignored.
        /// </summary>
        public Builds_Extended Builds_GetBuildById(int? buildId) => this.Rows<Builds_Extended>("Builds_GetBuildById", buildId).FirstOrDefault();
        /// <summary>
        /// The awaited call is parenthesised so that FirstOrDefault runs on the resulting list and
        /// not on the Task.
        /// </summary>
        public async Task<Builds_Extended> Builds_GetBuildByIdAsync(int? buildId) => (await this.RowsAsync<Builds_Extended>("Builds_GetBuildById", buildId)).FirstOrDefault();

        /// <summary>The build of the application with this number, in the release with this number (null: the builds outside any release).</summary>
        public Builds_Extended Builds_GetBuild(int? applicationId, string releaseNumber, string buildNumber) => this.Rows<Builds_Extended>("Builds_GetBuild", applicationId, releaseNumber, buildNumber).FirstOrDefault();
        /// <summary>
        /// No static wrapper calls this async form. It runs the same Builds_GetBuild procedure with
        /// the same three arguments as the sync method above.
        /// </summary>
        public async Task<Builds_Extended> Builds_GetBuildAsync(int? applicationId, string releaseNumber, string buildNumber) => (await this.RowsAsync<Builds_Extended>("Builds_GetBuild", applicationId, releaseNumber, buildNumber)).FirstOrDefault();

        /// <summary>Builds, newest first; null filters match any, a null count returns all.</summary>
        public List<Builds_Extended> Builds_GetBuilds(int? applicationId = null, string releaseNumber = null, string buildStatus = null, int? count = null)
            => this.Rows<Builds_Extended>("Builds_GetBuilds", applicationId, releaseNumber, buildStatus, count);
        /// <summary>
        /// Returns RowsAsync's task directly instead of awaiting it, because no FirstOrDefault or
        /// other step follows.
        /// </summary>
        public Task<List<Builds_Extended>> Builds_GetBuildsAsync(int? applicationId = null, string releaseNumber = null, string buildStatus = null, int? count = null)
            => this.RowsAsync<Builds_Extended>("Builds_GetBuilds", applicationId, releaseNumber, buildStatus, count);

        /// <summary>Builds from the Git repository (and branch, and commit, where given), newest first.</summary>
        public List<Builds_Extended> Builds_GetBuildsWithGitInfo(int? applicationId, string repositoryName, string branchName = null, byte[] hash = null, int? rowCount = null)
            => this.Rows<Builds_Extended>("Builds_GetBuildsWithGitInfo", applicationId, repositoryName, branchName, hash, rowCount);
        /// <summary>
        /// Same five positional arguments as the sync Git query; hash and rowCount stay last.
        /// </summary>
        public Task<List<Builds_Extended>> Builds_GetBuildsWithGitInfoAsync(int? applicationId, string repositoryName, string branchName = null, byte[] hash = null, int? rowCount = null)
            => this.RowsAsync<Builds_Extended>("Builds_GetBuildsWithGitInfo", applicationId, repositoryName, branchName, hash, rowCount);

        /// <summary>The latest earlier build of the same application that was deployed to a stage; null if none.</summary>
        public Builds_Extended Builds_GetPreviousDeployedBuild(int buildId) => this.Rows<Builds_Extended>("Builds_GetPreviousDeployedBuild", buildId).FirstOrDefault();

        /// <summary>Sets number, release and pipeline; without a pipeline the build takes its release's.</summary>
        public void Builds_UpdateBuild(int buildId, string number, int? releaseId, string pipelineName) => this.Call("Builds_UpdateBuild", buildId, number, releaseId, pipelineName);
        /// <summary>
        /// Same positional order as the sync update; both must change together if the procedure's
        /// parameters change.
        /// </summary>
        public Task Builds_UpdateBuildAsync(int buildId, string number, int? releaseId, string pipelineName) => this.CallAsync("Builds_UpdateBuild", buildId, number, releaseId, pipelineName);
        public void Builds_SetBuildConfig(int buildId, string config) => this.Call("Builds_SetBuildConfig", buildId, config);
        public Task Builds_SetBuildConfigAsync(int buildId, string config) => this.CallAsync("Builds_SetBuildConfig", buildId, config);
        /// <summary>
        /// commit is passed as raw bytes, in the same byte[] form as the hash filter of
        /// Builds_GetBuildsWithGitInfo.
        /// </summary>
        public void Builds_SetGitInfo(int buildId, string repositoryName, string branchName, byte[] commit) => this.Call("Builds_SetGitInfo", buildId, repositoryName, branchName, commit);
        public Task Builds_SetGitInfoAsync(int buildId, string repositoryName, string branchName, byte[] commit) => this.CallAsync("Builds_SetGitInfo", buildId, repositoryName, branchName, commit);
        /// <summary>
        /// Like the Git and Docker setters beside it, this has no static DB wrapper and is called
        /// on a Context instance.
        /// </summary>
        public void Builds_SetCIInfo(int buildId, string projectName, string buildSource) => this.Call("Builds_SetCIInfo", buildId, projectName, buildSource);
        public Task Builds_SetCIInfoAsync(int buildId, string projectName, string buildSource) => this.CallAsync("Builds_SetCIInfo", buildId, projectName, buildSource);
        public void Builds_SetDockerInfo(int buildId, string repositoryName) => this.Call("Builds_SetDockerInfo", buildId, repositoryName);
        public Task Builds_SetDockerInfoAsync(int buildId, string repositoryName) => this.CallAsync("Builds_SetDockerInfo", buildId, repositoryName);

        /// <summary>Marks the build, and its release, deployed.</summary>
        public Task Builds_DeployBuildAsync(int buildId) => this.CallAsync("Builds_DeployBuild", buildId);

        /// <summary>
        /// Returns null when the build has no note with that sequence number.
        /// </summary>
        public BuildNotes_Extended Builds_GetBuildNote(int? buildId, int? sequenceNumber) => this.Rows<BuildNotes_Extended>("Builds_GetBuildNote", buildId, sequenceNumber).FirstOrDefault();
        /// <summary>Changes the note with this sequence number, or adds it; a null sequence number adds the build's next note.</summary>
        public void Builds_CreateOrUpdateBuildNote(int? buildId, string notesText, int? sequenceNumber) => this.Call("Builds_CreateOrUpdateBuildNote", buildId, notesText, sequenceNumber);
        /// <summary>
        /// Uses the same buildId and sequenceNumber key as the note lookup and create-or-update
        /// above.
        /// </summary>
        public void Builds_DeleteBuildNote(int? buildId, int? sequenceNumber) => this.Call("Builds_DeleteBuildNote", buildId, sequenceNumber);

        public BuildPromotions_Extended Builds_GetPromotion(int promotionId) => this.Rows<BuildPromotions_Extended>("Builds_GetPromotion", promotionId).FirstOrDefault();
        /// <summary>
        /// Parenthesised await, so FirstOrDefault picks from the list that RowsAsync produces.
        /// </summary>
        public async Task<BuildPromotions_Extended> Builds_GetPromotionAsync(int promotionId) => (await this.RowsAsync<BuildPromotions_Extended>("Builds_GetPromotion", promotionId)).FirstOrDefault();
        /// <summary>
        /// Unlike Builds_GetPromotion, this takes a build id and returns the whole list without
        /// FirstOrDefault.
        /// </summary>
        public Task<List<BuildPromotions_Extended>> Builds_GetPromotionsAsync(int buildId) => this.RowsAsync<BuildPromotions_Extended>("Builds_GetPromotions", buildId);

        /// <summary>Sets the promotion's status; a reason records it as overridden by hand.</summary>
        public void Builds_CompletePromotion(int promotionId, string promotionStatus, string overrideReason = null) => this.Call("Builds_CompletePromotion", promotionId, promotionStatus, overrideReason);
        /// <summary>
        /// The optional overrideReason defaults to null in both forms, so an async completion
        /// without a reason is not an override either.
        /// </summary>
        public Task Builds_CompletePromotionAsync(int promotionId, string promotionStatus, string overrideReason = null) => this.CallAsync("Builds_CompletePromotion", promotionId, promotionStatus, overrideReason);

        /// <summary>
        /// Takes a nullable execution id, unlike the int ids of the build-execution lookups below.
        /// </summary>
        public PipelineStageTargetExecutions_Extended Builds_GetPipelineStageTargetExecution(int? executionId)
            => this.Rows<PipelineStageTargetExecutions_Extended>("Builds_GetPipelineStageTargetExecution", executionId).FirstOrDefault();
        public async Task<PipelineStageTargetExecutions_Extended> Builds_GetPipelineStageTargetExecutionAsync(int? executionId)
            => (await this.RowsAsync<PipelineStageTargetExecutions_Extended>("Builds_GetPipelineStageTargetExecution", executionId)).FirstOrDefault();

        /// <summary>Deployments to stage targets, newest first; null filters match any, a null count returns all; status is an execution status code.</summary>
        public List<PipelineStageTargetExecutions_Extended> Builds_GetStageTargetExecutions(int? applicationId = null, string releaseNumber = null, string buildNumber = null, int? buildId = null, string stageName = null, int? count = null, string status = null, int? environmentId = null)
            => this.Rows<PipelineStageTargetExecutions_Extended>("Builds_GetStageTargetExecutions", applicationId, releaseNumber, buildNumber, buildId, stageName, count, status, environmentId);
        /// <summary>
        /// Async form of the stage-target query above, with the same eight positional arguments in
        /// the same order.
        /// </summary>
        public Task<List<PipelineStageTargetExecutions_Extended>> Builds_GetStageTargetExecutionsAsync(int? applicationId = null, string releaseNumber = null, string buildNumber = null, int? buildId = null, string stageName = null, int? count = null, string status = null, int? environmentId = null)
            => this.RowsAsync<PipelineStageTargetExecutions_Extended>("Builds_GetStageTargetExecutions", applicationId, releaseNumber, buildNumber, buildId, stageName, count, status, environmentId);

        /// <summary>Deployments to stage targets that have not finished.</summary>
        public Task<List<PipelineStageTargetExecutions_Extended>> Builds_GetExecutionsInProgressAsync() => this.RowsAsync<PipelineStageTargetExecutions_Extended>("Builds_GetExecutionsInProgress");
        /// <summary>The latest finished deployments to stage targets, last ended first.</summary>
        public Task<List<PipelineStageTargetExecutions_Extended>> Builds_GetRecentDeploymentsAsync(int count) => this.RowsAsync<PipelineStageTargetExecutions_Extended>("Builds_GetRecentDeployments", count);

        /// <summary>
        /// The sync counterpart of the build-execution lookup. executionId is a non-null int here.
        /// </summary>
        public BuildExecutions_Extended Builds_GetBuildExecution(int executionId) => this.Rows<BuildExecutions_Extended>("Builds_GetBuildExecution", executionId).FirstOrDefault();
        public async Task<BuildExecutions_Extended> Builds_GetBuildExecutionAsync(int executionId) => (await this.RowsAsync<BuildExecutions_Extended>("Builds_GetBuildExecution", executionId)).FirstOrDefault();
        public List<BuildExecutions_Extended> Builds_GetBuildExecutions(int? applicationId = null, string releaseNumber = null, string buildNumber = null, int? buildId = null, int? count = null, string status = null)
            => this.Rows<BuildExecutions_Extended>("Builds_GetBuildExecutions", applicationId, releaseNumber, buildNumber, buildId, count, status);
        /// <summary>
        /// Reads from its own procedure and keeps the first row, or null when there is none.
        /// </summary>
        public async Task<BuildCompletionExecutions_Extended> Builds_GetBuildCompletionExecutionAsync(int executionId)
            => (await this.RowsAsync<BuildCompletionExecutions_Extended>("Builds_GetBuildCompletionExecution", executionId)).FirstOrDefault();
        /// <summary>
        /// Filter order matches Builds_GetBuildExecutions: applicationId, releaseNumber,
        /// buildNumber, buildId, count, status.
        /// </summary>
        public List<BuildCompletionExecutions_Extended> Builds_GetBuildCompletionExecutions(int? applicationId = null, string releaseNumber = null, string buildNumber = null, int? buildId = null, int? count = null, string status = null)
            => this.Rows<BuildCompletionExecutions_Extended>("Builds_GetBuildCompletionExecutions", applicationId, releaseNumber, buildNumber, buildId, count, status);

        /// <summary>Deletes the build with its executions and everything attached to either.</summary>
        public void Builds_PurgeBuildData(int buildId) => this.Call("Builds_PurgeBuildData", buildId);
        /// <summary>
        /// Async form of the purge above. The log purge that follows returns int? from ScalarAsync,
        /// so its count can come back null as well as a number.
        /// </summary>
        public Task Builds_PurgeBuildDataAsync(int buildId) => this.CallAsync("Builds_PurgeBuildData", buildId);
        /// <summary>Deletes the logs of the build's finished executions that the filters match; returns the number of log entries deleted.</summary>
        public Task<int?> Builds_PurgeExecutionLogsAsync(int? buildId, int? environmentId, string stageName = null, string status = null, int? executionId = null)
            => this.ScalarAsync<int?>("Builds_PurgeExecutionLogs", buildId, environmentId, stageName, status, executionId);
    }
}
