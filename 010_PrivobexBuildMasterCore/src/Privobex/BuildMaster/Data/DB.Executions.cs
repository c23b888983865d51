/*
 * Reads executions, creates pending ones of several kinds and returns their ids, and passes calls
 * that begin, complete, cancel, clean up and purge executions. It also writes and reads log
 * scopes, log entries and manual actions. The static DB methods forward to Context.Default but
 * cover only part of the Context surface. Cancelling, creating build triggers, partial log reads
 * and several sync or async variants exist only on Context. Each Context method passes a call name
 * and its arguments, in parameter order, to Rows, Scalar or Call or their async forms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static Executions_Extended Executions_GetExecution(int executionId) => Context.Default.Executions_GetExecution(executionId);
    public static Task<Executions_Extended> Executions_GetExecutionAsync(int executionId) => Context.Default.Executions_GetExecutionAsync(executionId);
    public static List<Executions_Related> Executions_GetExecutionAndRelated(int executionId) => Context.Default.Executions_GetExecutionAndRelated(executionId);
    public static Task<List<Executions_Related>> Executions_GetExecutionAndRelatedAsync(int executionId) => Context.Default.Executions_GetExecutionAndRelatedAsync(executionId);
    public static ManualExecutions_Extended Executions_GetManualExecution(int executionId) => Context.Default.Executions_GetManualExecution(executionId);
    public static BuildExecutions_Extended Executions_GetBuildExecution(int executionId) => Context.Default.Executions_GetBuildExecution(executionId);
    /// <summary>
    /// Only the async build trigger read has a static wrapper; the sync read exists on Context
    /// alone.
    /// </summary>
    public static Task<BuildTriggerExecutions_Extended> Executions_GetBuildTriggerExecutionAsync(int executionId) => Context.Default.Executions_GetBuildTriggerExecutionAsync(executionId);
    public static Task<EventListenerExecutions_Extended> Executions_GetEventListenerExecutionAsync(int executionId) => Context.Default.Executions_GetEventListenerExecutionAsync(executionId);
    public static PipelineStageDeploymentExecutions_Extended Executions_GetPipelineStageDeploymentExecution(int executionId) => Context.Default.Executions_GetPipelineStageDeploymentExecution(executionId);

    /// <summary>
    /// When omitted, highAvailability falls back to default(YNIndicator) and
    /// overriddenByExecutionId to null. Both are still passed along, so the call always receives
    /// four arguments.
    /// </summary>
    public static int? Executions_CreateManualExecution(string executionTypeName, string configuration, YNIndicator highAvailability = default, int? overriddenByExecutionId = null)
        => Context.Default.Executions_CreateManualExecution(executionTypeName, configuration, highAvailability, overriddenByExecutionId);
    public static Task<int?> Executions_CreateManualExecutionAsync(string executionTypeName, string configuration, YNIndicator highAvailability = default, int? overriddenByExecutionId = null)
        => Context.Default.Executions_CreateManualExecutionAsync(executionTypeName, configuration, highAvailability, overriddenByExecutionId);
    public static Task<int?> Executions_CreateRetentionPolicyExecutionAsync(int retentionPolicyId, YNIndicator simulation, YNIndicator highAvailability, int? overriddenByExecutionId = null)
        => Context.Default.Executions_CreateRetentionPolicyExecutionAsync(retentionPolicyId, simulation, highAvailability, overriddenByExecutionId);
    /// <summary>
    /// eventListenerId may be null but eventOccurrenceId may not. The plan text goes as raw bytes,
    /// so any encoding is done by the caller before this call.
    /// </summary>
    public static Task<int?> Executions_CreateEventListenerExecutionAsync(int? eventListenerId, int eventOccurrenceId, byte[] planText, int? applicationId, YNIndicator highAvailability = default)
        => Context.Default.Executions_CreateEventListenerExecutionAsync(eventListenerId, eventOccurrenceId, planText, applicationId, highAvailability);

    /// <summary>
    /// clusterNodeId must be supplied but may be null; it is passed through without checks.
    /// </summary>
    public static Task<List<Executions_Extended>> Executions_GetExecutionsToExecuteOrCancelAsync(int? clusterNodeId) => Context.Default.Executions_GetExecutionsToExecuteOrCancelAsync(clusterNodeId);
    public static Task Executions_BeginExecutionAsync(int executionId) => Context.Default.Executions_BeginExecutionAsync(executionId);
    public static void Executions_CompleteExecution(int executionId, string executionStatusCode) => Context.Default.Executions_CompleteExecution(executionId, executionStatusCode);
    public static Task Executions_CompleteExecutionAsync(int executionId, string executionStatusCode) => Context.Default.Executions_CompleteExecutionAsync(executionId, executionStatusCode);
    /// <summary>
    /// clusterNodeId defaults to null here and on the Context method, so leaving it out at either
    /// level sends null.
    /// </summary>
    public static void Executions_ServiceStartCleanup(int? clusterNodeId = null) => Context.Default.Executions_ServiceStartCleanup(clusterNodeId);
    public static Task Executions_ServiceStartCleanupAsync(int? clusterNodeId = null) => Context.Default.Executions_ServiceStartCleanupAsync(clusterNodeId);
    /// <summary>
    /// keepCount gets no range check here; whatever value is given reaches the call.
    /// </summary>
    public static Task Executions_PurgeSystemExecutionsAsync(int keepCount) => Context.Default.Executions_PurgeSystemExecutionsAsync(keepCount);

    /// <summary>
    /// scopeName is sent as bytes and startDate as given, with no time-zone conversion in this
    /// code; parentScopeSequence may be null.
    /// </summary>
    public static int? Executions_CreateLogScope(int executionId, byte[] scopeName, int? parentScopeSequence, DateTime startDate) => Context.Default.Executions_CreateLogScope(executionId, scopeName, parentScopeSequence, startDate);
    public static void Executions_CompleteLogScope(int executionId, int? scopeSequence, DateTime endDate) => Context.Default.Executions_CompleteLogScope(executionId, scopeSequence, endDate);
    /// <summary>
    /// logEntryLevel is a plain int with no range check here. The text is raw bytes and
    /// logEntryDate goes unchanged, so the caller is responsible for encoding and time zone.
    /// </summary>
    public static void Executions_AddLogEntry(int executionId, int? scopeSequence, int logEntryLevel, byte[] logEntryText, DateTime logEntryDate) => Context.Default.Executions_AddLogEntry(executionId, scopeSequence, logEntryLevel, logEntryText, logEntryDate);
    /// <summary>
    /// includeHidden is a required bool, while scopeSequence and minimumLevel accept null.
    /// </summary>
    public static Task<List<ScopedExecutionLogEntries>> Executions_GetLogEntriesAsync(int executionId, int? scopeSequence, int? minimumLevel, bool includeHidden)
        => Context.Default.Executions_GetLogEntriesAsync(executionId, scopeSequence, minimumLevel, includeHidden);

    public static List<ManualActionsInProgress_Extended> Executions_GetManualActionsInProgress() => Context.Default.Executions_GetManualActionsInProgress();
    /// <summary>
    /// The sequence that decides between creating and updating comes last, after
    /// completedByUserName, so keep the argument order in step with the Context method.
    /// </summary>
    public static void Executions_CreateOrUpdateManualAction(int executionId, string completedByUserName, string taskName, string taskDescription, string assignedToPrincipalName, int? manualActionSequence)
        => Context.Default.Executions_CreateOrUpdateManualAction(executionId, completedByUserName, taskName, taskDescription, assignedToPrincipalName, manualActionSequence);

    partial class Context
    {
        /// <summary>
        /// Takes the first row of the result, or the type's default (null for a reference type)
        /// when there is none. Callers must check for that, and any rows after the first are
        /// dropped.
        /// </summary>
        public Executions_Extended Executions_GetExecution(int executionId) => this.Rows<Executions_Extended>("Executions_GetExecution", executionId).FirstOrDefault();
        /// <summary>
        /// Awaits the whole row list before taking its first element, so the result follows the
        /// same rule as the sync form.
        /// </summary>
        public async Task<Executions_Extended> Executions_GetExecutionAsync(int executionId) => (await this.RowsAsync<Executions_Extended>("Executions_GetExecution", executionId)).FirstOrDefault();
        /// <summary>Newest first; a null run state or status filters nothing.</summary>
        public List<Executions_Extended> Executions_GetExecutions(int? maxCount, string runStateCode, string statusCode) => this.Rows<Executions_Extended>("Executions_GetExecutions", maxCount, runStateCode, statusCode);
        /// <summary>The execution, the pipeline stage run it belongs to, and that run's target executions.</summary>
        public List<Executions_Related> Executions_GetExecutionAndRelated(int executionId) => this.Rows<Executions_Related>("Executions_GetExecutionAndRelated", executionId);
        /// <summary>
        /// Keeps every row in one flat list; the rows are not split by kind here, so callers tell
        /// them apart by their fields.
        /// </summary>
        public Task<List<Executions_Related>> Executions_GetExecutionAndRelatedAsync(int executionId) => this.RowsAsync<Executions_Related>("Executions_GetExecutionAndRelated", executionId);

        /// <summary>
        /// Each typed read below uses the same first-or-default rule with its own call name and row
        /// type, so the name and the type must be changed together.
        /// </summary>
        public ManualExecutions_Extended Executions_GetManualExecution(int executionId) => this.Rows<ManualExecutions_Extended>("Executions_GetManualExecution", executionId).FirstOrDefault();
        public BuildExecutions_Extended Executions_GetBuildExecution(int executionId) => this.Rows<BuildExecutions_Extended>("Executions_GetBuildExecution", executionId).FirstOrDefault();
        public BuildTriggerExecutions_Extended Executions_GetBuildTriggerExecution(int executionId) => this.Rows<BuildTriggerExecutions_Extended>("Executions_GetBuildTriggerExecution", executionId).FirstOrDefault();
        public async Task<BuildTriggerExecutions_Extended> Executions_GetBuildTriggerExecutionAsync(int executionId) => (await this.RowsAsync<BuildTriggerExecutions_Extended>("Executions_GetBuildTriggerExecution", executionId)).FirstOrDefault();
        /// <summary>
        /// The retention policy read and the async pipeline stage read exist only on Context; all
        /// of these use the first-or-default rule.
        /// </summary>
        public async Task<EventListenerExecutions_Extended> Executions_GetEventListenerExecutionAsync(int executionId) => (await this.RowsAsync<EventListenerExecutions_Extended>("Executions_GetEventListenerExecution", executionId)).FirstOrDefault();
        public async Task<RetentionPolicyExecutions_Extended> Executions_GetRetentionPolicyExecutionAsync(int executionId) => (await this.RowsAsync<RetentionPolicyExecutions_Extended>("Executions_GetRetentionPolicyExecution", executionId)).FirstOrDefault();
        public PipelineStageDeploymentExecutions_Extended Executions_GetPipelineStageDeploymentExecution(int executionId) => this.Rows<PipelineStageDeploymentExecutions_Extended>("Executions_GetPipelineStageDeploymentExecution", executionId).FirstOrDefault();
        public async Task<PipelineStageDeploymentExecutions_Extended> Executions_GetPipelineStageDeploymentExecutionAsync(int executionId) => (await this.RowsAsync<PipelineStageDeploymentExecutions_Extended>("Executions_GetPipelineStageDeploymentExecution", executionId)).FirstOrDefault();

        /// <summary>A new pending manual execution; returns its id.</summary>
        public int? Executions_CreateManualExecution(string executionTypeName, string configuration, YNIndicator highAvailability = default, int? overriddenByExecutionId = null)
            => this.Scalar<int?>("Executions_CreateManualExecution", executionTypeName, configuration, highAvailability, overriddenByExecutionId);
        /// <summary>
        /// Uses the same call name and argument order as the sync form, so the two must be kept in
        /// step when parameters change.
        /// </summary>
        public Task<int?> Executions_CreateManualExecutionAsync(string executionTypeName, string configuration, YNIndicator highAvailability = default, int? overriddenByExecutionId = null)
            => this.ScalarAsync<int?>("Executions_CreateManualExecution", executionTypeName, configuration, highAvailability, overriddenByExecutionId);
        /// <summary>A new pending execution of an event listener's OtterScript for the event occurrence; returns its id.</summary>
        public Task<int?> Executions_CreateEventListenerExecutionAsync(int? eventListenerId, int eventOccurrenceId, byte[] planText, int? applicationId, YNIndicator highAvailability = default)
            => this.ScalarAsync<int?>("Executions_CreateEventListenerExecution", eventListenerId, eventOccurrenceId, planText, applicationId, highAvailability);
        /// <summary>A new pending build trigger execution of a repository monitor; returns its id.</summary>
        public Task<int?> Executions_CreateBuildTriggerExecutionAsync(string planName, int? applicationId, int? repositoryMonitorId, int? resourceMonitorId, YNIndicator highAvailability, string branchName)
            => this.ScalarAsync<int?>("Executions_CreateBuildTriggerExecution", planName, applicationId, repositoryMonitorId, resourceMonitorId, highAvailability, branchName);
        /// <summary>A new pending build trigger execution of a resource monitor; returns its id.</summary>
        public Task<int?> Executions_CreateBuildTriggerExecutionAsync(string planName, int? applicationId, int? resourceMonitorId, YNIndicator highAvailability)
            => this.Executions_CreateBuildTriggerExecutionAsync(planName, applicationId, null, resourceMonitorId, highAvailability, null);
        /// <summary>
        /// Unlike the manual and event listener creates, simulation and highAvailability have no
        /// default here; only overriddenByExecutionId may be left out.
        /// </summary>
        public Task<int?> Executions_CreateRetentionPolicyExecutionAsync(int retentionPolicyId, YNIndicator simulation, YNIndicator highAvailability, int? overriddenByExecutionId = null)
            => this.ScalarAsync<int?>("Executions_CreateRetentionPolicyExecution", retentionPolicyId, simulation, highAvailability, overriddenByExecutionId);

        /// <summary>
        /// Pending executions to start and running ones to cancel; with a cluster node, unclaimed
        /// pending executions become that node's, and only the node's own are returned.
        /// </summary>
        public Task<List<Executions_Extended>> Executions_GetExecutionsToExecuteOrCancelAsync(int? clusterNodeId) => this.RowsAsync<Executions_Extended>("Executions_GetExecutionsToExecuteOrCancel", clusterNodeId);
        /// <summary>
        /// Takes only the id and returns nothing; there is no sync form on either Context or DB.
        /// </summary>
        public Task Executions_BeginExecutionAsync(int executionId) => this.CallAsync("Executions_BeginExecution", executionId);
        /// <summary>Without a status, the highest level logged decides it.</summary>
        public void Executions_CompleteExecution(int executionId, string executionStatusCode) => this.Call("Executions_CompleteExecution", executionId, executionStatusCode);
        /// <summary>
        /// The async form has the same null-status rule and argument order as the sync form above.
        /// </summary>
        public Task Executions_CompleteExecutionAsync(int executionId, string executionStatusCode) => this.CallAsync("Executions_CompleteExecution", executionId, executionStatusCode);
        /// <summary>
        /// This exists only on Context; no static DB wrapper calls it.
        /// </summary>
        public Task Executions_CancelExecutionAsync(int executionId) => this.CallAsync("Executions_CancelExecution", executionId);
        public void Executions_ServiceStartCleanup(int? clusterNodeId = null) => this.Call("Executions_ServiceStartCleanup", clusterNodeId);
        public Task Executions_ServiceStartCleanupAsync(int? clusterNodeId = null) => this.CallAsync("Executions_ServiceStartCleanup", clusterNodeId);
        /// <summary>
        /// Reached from the static DB wrapper as well; keepCount is sent exactly as given.
        /// </summary>
        public Task Executions_PurgeSystemExecutionsAsync(int keepCount) => this.CallAsync("Executions_PurgeSystemExecutions", keepCount);

        /// <summary>
        /// Scalar reads the single value the call returns as an int?; the async form below sends
        /// the same arguments in the same order.
        /// </summary>
        public int? Executions_CreateLogScope(int executionId, byte[] scopeName, int? parentScopeSequence, DateTime startDate)
            => this.Scalar<int?>("Executions_CreateLogScope", executionId, scopeName, parentScopeSequence, startDate);
        public Task<int?> Executions_CreateLogScopeAsync(int executionId, byte[] scopeName, int? parentScopeSequence, DateTime startDate)
            => this.ScalarAsync<int?>("Executions_CreateLogScope", executionId, scopeName, parentScopeSequence, startDate);
        /// <summary>
        /// scopeSequence is nullable here and in AddLogEntry, so both accept null the same way;
        /// endDate goes unchanged.
        /// </summary>
        public void Executions_CompleteLogScope(int executionId, int? scopeSequence, DateTime endDate) => this.Call("Executions_CompleteLogScope", executionId, scopeSequence, endDate);
        /// <summary>
        /// Context only, with no async form; returns the rows for the execution id as a list.
        /// </summary>
        public List<ExecutionLogScopes> Executions_GetExecutionLogScopes(int executionId) => this.Rows<ExecutionLogScopes>("Executions_GetExecutionLogScopes", executionId);
        /// <summary>
        /// Neither Context nor DB has an async form for adding entries or closing scopes, so each
        /// call waits until Call returns.
        /// </summary>
        public void Executions_AddLogEntry(int executionId, int? scopeSequence, int logEntryLevel, byte[] logEntryText, DateTime logEntryDate)
            => this.Call("Executions_AddLogEntry", executionId, scopeSequence, logEntryLevel, logEntryText, logEntryDate);
        /// <summary>In order; debug entries only with <paramref name="includeHidden"/>.</summary>
        public List<ScopedExecutionLogEntries> Executions_GetLogEntries(int executionId, int? scopeSequence, int? minimumLevel, bool includeHidden)
            => this.Rows<ScopedExecutionLogEntries>("Executions_GetLogEntries", executionId, scopeSequence, minimumLevel, includeHidden);
        /// <summary>
        /// Same call and argument order as the sync form above; a null scopeSequence or
        /// minimumLevel is sent as null.
        /// </summary>
        public Task<List<ScopedExecutionLogEntries>> Executions_GetLogEntriesAsync(int executionId, int? scopeSequence, int? minimumLevel, bool includeHidden)
            => this.RowsAsync<ScopedExecutionLogEntries>("Executions_GetLogEntries", executionId, scopeSequence, minimumLevel, includeHidden);
        /// <summary>The entries after <paramref name="afterLogSequence"/>, in order, at most <paramref name="maxCount"/>.</summary>
        public Task<List<ScopedExecutionLogEntries>> Executions_GetPartialExecutionLogAsync(int executionId, int afterLogSequence, bool includeDebug, int maxCount)
            => this.RowsAsync<ScopedExecutionLogEntries>("Executions_GetPartialExecutionLog", executionId, afterLogSequence, includeDebug, maxCount);

        /// <summary>
        /// Passes no filter and has no async form; the result is whatever rows the call yields.
        /// </summary>
        public List<ManualActionsInProgress_Extended> Executions_GetManualActionsInProgress() => this.Rows<ManualActionsInProgress_Extended>("Executions_GetManualActionsInProgress");
        /// <summary>Without a sequence, a new action; with one, null values keep what is stored and a user name completes it.</summary>
        public void Executions_CreateOrUpdateManualAction(int executionId, string completedByUserName, string taskName, string taskDescription, string assignedToPrincipalName, int? manualActionSequence)
            => this.Call("Executions_CreateOrUpdateManualAction", executionId, completedByUserName, taskName, taskDescription, assignedToPrincipalName, manualActionSequence);
    }
}

