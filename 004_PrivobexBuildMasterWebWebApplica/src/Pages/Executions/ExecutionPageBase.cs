/*
 * Serves as the base for execution pages. It reads ExecutionId from the query string and resolves
 * the execution info once, lazily, through the subclass's GetExecutionInfo, turning any failure
 * into null. ExecutionData flattens that info into display strings and flags, including a combined
 * status and the pending-state warnings.
 */
using System;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Executions
{
    internal abstract class ExecutionPageBase : BuildMasterSimplePage
    {
        private Lazy<BuildMasterExecutionInfo> getExecutionInfo;

        public abstract BuildMasterExecutionInfo GetExecutionInfo();

        [QueryStringArgument]
        public int ExecutionId { get; set; }

        public ExecutionPageBase()
        {
            // The Lazy wrapper calls the subclass method at most once per page and caches the
            // result.
            this.getExecutionInfo = new Lazy<BuildMasterExecutionInfo>(this.GetExecutionInfo);
        }

        public BuildMasterExecutionInfo ExecutionInfo
        {
            get
            {
                // Lazy caches the exception thrown by its factory, so after one failure every
                // later read also lands here and returns null.
                try
                {
                    return this.getExecutionInfo.Value;
                }
                catch
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// Under a minute, the seconds are shown with two significant digits, so 42.3 gives "42s".
        /// Under an hour, 150 s gives "2min 30s". Longer spans show whole hours and minutes, such
        /// as "3h 5min".
        /// </summary>
        protected static string FormatTimeSpan(TimeSpan time)
        {
            double totalS = time.TotalSeconds;
            if (totalS < 60)
                return $"{totalS:G2}s";

            double totalMin = time.TotalMinutes;
            if (totalMin < 60)
                return $"{(int)totalMin}min {time.Seconds}s";

            return $"{(int)time.TotalHours}h {time.Minutes}min";
        }

        public sealed class ExecutionData
        {
            public ExecutionData(BuildMasterExecutionInfo execution)
            {
                this.environmentName = execution.EnvironmentName;
                this.startTime = WUtil.FormatUtcDateTime(execution.StartDate);
                this.endTime = WUtil.FormatUtcDateTime(execution.EndDate);
                this.runTime = FormatTimeSpan((execution.EndDate ?? DateTime.UtcNow) - execution.StartDate);
                this.relativeRunTime = AH.RelativeDate(execution.StartDate, DateTime.UtcNow);
                // A completed run state reports the outcome status name; any other state reports
                // the run state name.
                this.status = GetConflatedStatus(execution.RunStateCode, execution.StatusCode);
                // Duration makes the gap absolute, so a pending start more than one second away on
                // either side of now sets the flag.
                this.futureExecution = execution.RunStateCode == "P" && execution.StartDate.Subtract(DateTime.UtcNow).Duration() > TimeSpan.FromSeconds(1);
                // A pending execution whose start time is more than 20 seconds past is flagged as
                // possibly stuck.
                this.possiblyFrozenExecution = execution.RunStateCode == "P" && execution.StartDate.AddSeconds(20) < DateTime.UtcNow;
                this.createdBy = string.IsNullOrEmpty(execution.CreatedByUserName) ? null : WUtil.FormatFriendlyUserActionTime(execution.CreatedByUserName, execution.CreatedOnDate);
                this.driftDetected = execution.DriftDetected;
                this.serverName = execution.ServerName;
                this.serverUrl = execution.ServerUrl;
            }

            public string applicationName { get; }
            public string environmentName { get; }
            public string startTime { get; }
            public string endTime { get; }
            public string runTime { get; }
            public string relativeRunTime { get; }
            public string status { get; }
            public bool futureExecution { get; }
            public bool possiblyFrozenExecution { get; }
            public string createdBy { get; }
            public bool? driftDetected { get; }
            public string serverName { get; }
            public string serverUrl { get; }

            private static string GetConflatedStatus(string runState, string status)
            {
                if (runState == "C")
                    return ExecutionStatus.GetName(status);

                return ExecutionRunState.GetName(runState);
            }
        }
    }
}
