/*
 * Builds the view models for an execution and its related executions. It combines the database
 * rows, live status from the service messenger, and a page of log entries. GetModelsAsync reads
 * every related execution in one read-uncommitted transaction, removes duplicates by id and sorts
 * them. It starts the log query, asks each execution's cluster node for its status in turn, then
 * awaits the logs. Log text is decoded and attached only to the primary execution. Every model
 * carries the last log sequence seen, and the nested comparers supply the duplicate keys and the
 * stage-before-build order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Promotions;
using Privobex.Diagnostics;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web.Handlers;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Executions
{
    /// <summary>
    /// Immutable, because the constructor is private and instances come only from GetModelsAsync.
    /// </summary>
    internal sealed class ExecutionModel
    {
        private ExecutionModel(
            Executions_Related execution,
            int? percentComplete,
            OperationStatus operationStatus,
            IReadOnlyList<LogEntry> log,
            int? maxSequence,
            bool serviceError
        )
        {
            this.Execution = execution;
            PercentComplete = percentComplete;
            CurrentOperation = operationStatus;
            Log = log;
            MaxLogSequence = maxSequence;
            ServiceError = serviceError;
        }

        //transformed data/info
        public int Id => this.Execution.Execution_Id;
        public string Status => this.Execution.ExecutionStatus_Code;
        public string RunState => this.Execution.ExecutionRunState_Code;
        public string Mode => this.Execution.ExecutionMode_Code;
        public string Title
        {
            get
            {
                // Stage mode shows the stage name. Build mode shows the target index counted from
                // one, so index 0 with plan "Deploy" gives "Target: 1. Deploy". Any other mode
                // shows the manual execution type name, or an empty string when that name is null.
                return this.Mode switch
                {
                    "S" => $"Stage: " + this.Execution.PipelineStage_Name,
                    "B" => $"Target: {this.Execution.PipelineStageTarget_Index + 1}. {this.Execution.Plan_Name}",
                    _ => this.Execution.ManualExecutionType_Name ?? "",
                };
            }
        }
        public bool Canceled => this.Execution.CanceledOn_Date != null;
        public string StartTime => WUtil.FormatUtcDateTime(this.Execution.Start_Date);
        /// <summary>
        /// A running execution has no end date, so it is measured against the current UTC time.
        /// </summary>
        public string ElapsedTime => ((this.Execution.End_Date ?? DateTime.UtcNow) - this.Execution.Start_Date).ToString(@"hh\:mm\:ss");
        public string ReexecuteUrl => this.getReexecuteUrl();
        public string DetailsUrl => ExecutionDetailsPage.BuildUrl(this.Id, true);
        public string CancelUrl => Ajax.GetUrl(ExecutionInProgressPage.CancelExecution) + "?executionId=" + this.Id;

        //current/basic info
        public int? PercentComplete { get; }
        public OperationStatus CurrentOperation { get; }
        public IReadOnlyList<LogEntry> Log { get; }
        public int? MaxLogSequence { get; }

        /// <summary>
        /// Excluded from both Newtonsoft and System.Text.Json output, so it stays server-side.
        /// </summary>
        [JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public bool ServiceError { get; }

        //raw data
        [JsonIgnore, System.Text.Json.Serialization.JsonIgnore]
        public Executions_Related Execution { get; }

        /// <summary>
        /// Build, stage and T modes need deploy permission scoped to the execution's application
        /// and environment. Other modes need the general manage-execution permission.
        /// </summary>
        private bool CanCancel => 
            Mode == "B" || Mode == "S" || Mode == "T" ?
            WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_DeployBuild,null, this.Execution.Application_Id,  this.Execution.Environment_Id) :
            WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ManageExecution);
        private string getReexecuteUrl()
        {
            // A link is given only for pipeline modes that have a promotion and where the user
            // holds the permission above; otherwise the result is null.
            if((Mode == "B" || Mode == "S" || Mode == "T") && this.Execution.Promotion_Id != null && this.CanCancel)
                return ScheduleExecutionPage.BuildUrl(this.Execution.Promotion_Id.GetValueOrDefault());

            return null;
        }

        public static async Task<IEnumerable<ExecutionModel>> GetModelsAsync(int primaryExecutionId, int nextLogSequence, bool includeDebugLogs)
        {
            using var db = new Context();
            // Read-uncommitted takes no shared locks, so rows that running executions are still
            // writing can be read without waiting.
            db.BeginTransaction(IsolationLevel.ReadUncommitted);
                
            // Duplicate rows are collapsed by execution id before sorting. First throws if the
            // primary id is not among the returned rows.
            var allExecutions = (await db.Executions_GetExecutionAndRelatedAsync(primaryExecutionId).ConfigureAwait(false))
                .Distinct(ExecutionComparer.Instance)
                .ToList();
            allExecutions.Sort(ExecutionComparer.Instance);
            var execution = allExecutions.First(e => e.Execution_Id == primaryExecutionId);

            // Debug entries are fetched only when the caller asks for them and the user may view
            // them for this application and environment.
            bool includeDebug = includeDebugLogs && WebUserContext.CanPerformTask(
                BuildMasterSecuredTask.Executions_ViewDebugLogs,
                null,
                execution.Application_Id,
                execution.Environment_Id
            );

            //start up all queries
            var logsTask = db.Executions_GetPartialExecutionLogAsync(
                primaryExecutionId,
                nextLogSequence,
                includeDebug,
                500
            ).ConfigureAwait(false);
            // The log query above is already running while the node status calls below run one
            // after another. The results are keyed by execution id.
            var statuses = new SortedList<int, ActiveExecutionStatus>(allExecutions.Count);
            foreach(var e in allExecutions)
            {
                try
                {
                    // Any failure from the messenger is stored as a null status rather than ending
                    // the whole request.
                    statuses[e.Execution_Id] = await BuildMasterServiceMessenger.GetExecutionStatusAsync(e.Execution_Id, e.ClusterNode_Id);
                }
                catch
                {
                    statuses[e.Execution_Id] = null;
                }
            }

            //join logtasks, format for client
            var logs = (await logsTask)
                .Distinct(ScopedLogEntryComparer.Instance)
                .ToList();

            var log = new List<LogEntry>(logs.Count);
            // Starts at the requested sequence and ends at the highest sequence returned. For
            // example, a request from 100 that returns 101 to 140 gives 140; no entries leaves it
            // at 100.
            int nextSeq = nextLogSequence;

            // Sorting by sequence makes the last assignment to nextSeq the highest one.
            foreach(var e in logs.OrderBy(e => e.LogEntry_Sequence))
            {
                nextSeq = e.LogEntry_Sequence;
                log.Add(new LogEntry((MessageLevel)e.LogEntry_Level, e.LogEntry_Text));
            }

            //format all the execution data
            var results = new List<ExecutionModel>(allExecutions.Count);
            foreach(var e in allExecutions)
            {
                bool serviceError = !statuses.TryGetValue(e.Execution_Id, out var status);
                // A null status leaves percent and operation null. Only the primary execution gets
                // the log list, but every model reports the same next sequence.
                results.Add(
                    new(
                        e,
                        status?.OverallPercentComplete,
                        status?.CurrentOperation,
                        e.Execution_Id == primaryExecutionId ? log : null,
                        nextSeq,
                        serviceError
                    )
                );
            }

            return results;
        }

        /// <summary>
        /// Keeps the raw message bytes and decodes them as UTF-8 only when Message is read.
        /// </summary>
        public sealed class LogEntry
        {
            private readonly MessageLevel level;
            private readonly byte[] message;

            public LogEntry(MessageLevel level, byte[] message)
            {
                this.level = level;
                this.message = message;
            }

            public string Message => this.message == null ? string.Empty : PrivobexLib.UTF8Encoding.GetString(this.message);
            /// <summary>
            /// Maps levels by threshold: anything below Information is "debug", below Warning is
            /// "info", below Error is "warning", and the rest is "error".
            /// </summary>
            public string Class => this.level switch
            {
                < MessageLevel.Information => "debug",
                < MessageLevel.Warning => "info",
                < MessageLevel.Error => "warning",
                _ => "error",
            };
        }

        /// <summary>
        /// Two log rows count as the same when both the execution id and the sequence match.
        /// </summary>
        private sealed class ScopedLogEntryComparer : IEqualityComparer<ScopedExecutionLogEntries>
        {
            public static ScopedLogEntryComparer Instance { get; } = new ScopedLogEntryComparer();

            public bool Equals(ScopedExecutionLogEntries x, ScopedExecutionLogEntries y)
            {
                if (ReferenceEquals(x, y))
                    return true;
                if (x == null || y == null)
                    return false;

                return x.Execution_Id == y.Execution_Id
                    && x.LogEntry_Sequence == y.LogEntry_Sequence;
            }

            /// <summary>
            /// Hashing on the sequence alone stays consistent, because equal rows always share a
            /// sequence.
            /// </summary>
            public int GetHashCode(ScopedExecutionLogEntries obj) => obj.LogEntry_Sequence.GetHashCode();
        }

        private sealed class ExecutionComparer : IEqualityComparer<Executions_Related>, IComparer<Executions_Related>
        {
            public static ExecutionComparer Instance { get; } = new ExecutionComparer();

            /// <summary>
            /// Null sorts first. A stage execution always sorts before a build execution whatever
            /// their ids; all other pairs sort by ascending id.
            /// </summary>
            public int Compare(Executions_Related x, Executions_Related y)
            {
                if (ReferenceEquals(x, y)) return 0;
                if (x == null) return -1;
                if (y == null) return 1;

                if (x.ExecutionMode_Code == "S" && y.ExecutionMode_Code == "B")
                    return -1;

                if (x.ExecutionMode_Code == "B" && y.ExecutionMode_Code == "S")
                    return 1;

                return x.Execution_Id.CompareTo(y.Execution_Id);
            }

            public bool Equals(Executions_Related x, Executions_Related y)
            {
                if (ReferenceEquals(x, y))
                    return true;
                if (x == null || y == null)
                    return false;
                return x.Execution_Id == y.Execution_Id;
            }

            public int GetHashCode(Executions_Related obj) => obj.Execution_Id.GetHashCode();
        }
    }
}
