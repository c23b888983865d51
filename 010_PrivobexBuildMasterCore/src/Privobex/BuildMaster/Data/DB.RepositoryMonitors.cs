/*
 * Lists, reads, creates, updates and deletes repository monitors, and stores their per-branch
 * state and last run date. The static DB methods forward to Context.Default, and the Context
 * methods pass their arguments to named routines. A single monitor comes back as two result sets,
 * monitor rows first and branch states second. One helper, shared by the synchronous and
 * asynchronous lookups, reads them into Outputs.RepositoryMonitors_GetRepositoryMonitor, so both
 * build the result the same way.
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
    public static List<RepositoryMonitors_Extended> RepositoryMonitors_GetRepositoryMonitors(YNIndicator? includeInactive) => Context.Default.RepositoryMonitors_GetRepositoryMonitors(includeInactive);
    public static Task<List<RepositoryMonitors_Extended>> RepositoryMonitors_GetRepositoryMonitorsAsync(YNIndicator? includeInactive) => Context.Default.RepositoryMonitors_GetRepositoryMonitorsAsync(includeInactive);
    /// <summary>
    /// Returns both result sets; callers can deconstruct the result or read its lists directly.
    /// </summary>
    public static Outputs.RepositoryMonitors_GetRepositoryMonitor RepositoryMonitors_GetRepositoryMonitor(int? repositoryMonitorId) => Context.Default.RepositoryMonitors_GetRepositoryMonitor(repositoryMonitorId);
    public static Task<Outputs.RepositoryMonitors_GetRepositoryMonitor> RepositoryMonitors_GetRepositoryMonitorAsync(int? repositoryMonitorId) => Context.Default.RepositoryMonitors_GetRepositoryMonitorAsync(repositoryMonitorId);
    /// <summary>
    /// All twelve arguments go to the call positionally, in the order of the parameters, with the
    /// monitor id last.
    /// </summary>
    public static Task RepositoryMonitors_CreateOrUpdateRepositoryMonitorAsync(string repositoryMonitorName, int? applicationId, int? applicationGroupId, string configuration, string cronExpression, YNIndicator? active,
        int? executeOnServerId, string planName, string branchFilter, YNIndicator? createVariables, string releaseNumberFilter, int? repositoryMonitorId)
        => Context.Default.RepositoryMonitors_CreateOrUpdateRepositoryMonitorAsync(repositoryMonitorName, applicationId, applicationGroupId, configuration, cronExpression, active, executeOnServerId, planName, branchFilter, createVariables, releaseNumberFilter, repositoryMonitorId);
    public static Task RepositoryMonitors_DeleteRepositoryMonitorAsync(int? repositoryMonitorId) => Context.Default.RepositoryMonitors_DeleteRepositoryMonitorAsync(repositoryMonitorId);

    partial class Outputs
    {
        /// <summary>The monitor (one row, or none) and its stored branch states.</summary>
        public sealed class RepositoryMonitors_GetRepositoryMonitor
        {
            /// <summary>
            /// Monitor rows from the first result set; the list is empty when the id matches
            /// nothing.
            /// </summary>
            public List<RepositoryMonitors_Extended> RepositoryMonitors_Extended { get; init; }
            /// <summary>
            /// Stored branch states from the second result set.
            /// </summary>
            public List<RepositoryMonitorStates> RepositoryMonitorStates { get; init; }

            /// <summary>
            /// Unlike the remote repository result, this Deconstruct hands back the monitor list
            /// itself, not its first row. Callers must therefore take the single monitor themselves
            /// and allow for an empty list.
            /// </summary>
            public void Deconstruct(out List<RepositoryMonitors_Extended> repositoryMonitors, out List<RepositoryMonitorStates> repositoryMonitorStates)
            {
                repositoryMonitors = this.RepositoryMonitors_Extended;
                repositoryMonitorStates = this.RepositoryMonitorStates;
            }
        }
    }

    partial class Context
    {
        /// <summary>Active monitors only, unless includeInactive is Yes.</summary>
        public List<RepositoryMonitors_Extended> RepositoryMonitors_GetRepositoryMonitors(YNIndicator? includeInactive) => this.Rows<RepositoryMonitors_Extended>("RepositoryMonitors_GetRepositoryMonitors", includeInactive);
        public Task<List<RepositoryMonitors_Extended>> RepositoryMonitors_GetRepositoryMonitorsAsync(YNIndicator? includeInactive) => this.RowsAsync<RepositoryMonitors_Extended>("RepositoryMonitors_GetRepositoryMonitors", includeInactive);

        /// <summary>
        /// Runs the lookup through Sets and lets ReadRepositoryMonitor build the result.
        /// </summary>
        public Outputs.RepositoryMonitors_GetRepositoryMonitor RepositoryMonitors_GetRepositoryMonitor(int? repositoryMonitorId) => ReadRepositoryMonitor(this.Sets("RepositoryMonitors_GetRepositoryMonitor", repositoryMonitorId));
        /// <summary>
        /// Awaits SetsAsync, then builds the result with the same helper as the synchronous lookup.
        /// </summary>
        public async Task<Outputs.RepositoryMonitors_GetRepositoryMonitor> RepositoryMonitors_GetRepositoryMonitorAsync(int? repositoryMonitorId) => ReadRepositoryMonitor(await this.SetsAsync("RepositoryMonitors_GetRepositoryMonitor", repositoryMonitorId));

        /// <summary>
        /// Reads the two sets in a fixed order, monitors then states, and lists each with ToList.
        /// Both lookups above share this order.
        /// </summary>
        private static Outputs.RepositoryMonitors_GetRepositoryMonitor ReadRepositoryMonitor(StrongDataReader sets) => new()
        {
            RepositoryMonitors_Extended = sets.Read<RepositoryMonitors_Extended>().ToList(),
            RepositoryMonitorStates = sets.Read<RepositoryMonitorStates>().ToList()
        };

        /// <summary>A new monitor when no id is given.</summary>
        public Task RepositoryMonitors_CreateOrUpdateRepositoryMonitorAsync(string repositoryMonitorName, int? applicationId, int? applicationGroupId, string configuration, string cronExpression, YNIndicator? active,
            int? executeOnServerId, string planName, string branchFilter, YNIndicator? createVariables, string releaseNumberFilter, int? repositoryMonitorId)
            => this.CallAsync("RepositoryMonitors_CreateOrUpdateRepositoryMonitor", repositoryMonitorName, applicationId, applicationGroupId, configuration, cronExpression, active, executeOnServerId, planName, branchFilter, createVariables, releaseNumberFilter, repositoryMonitorId);
        /// <summary>
        /// Deletes by id; the id is nullable and forwarded as given.
        /// </summary>
        public Task RepositoryMonitors_DeleteRepositoryMonitorAsync(int? repositoryMonitorId) => this.CallAsync("RepositoryMonitors_DeleteRepositoryMonitor", repositoryMonitorId);
        /// <summary>
        /// Records when the monitor last ran; the date is nullable and is forwarded as given, null
        /// included.
        /// </summary>
        public Task RepositoryMonitors_SetLastRunDateAsync(int? repositoryMonitorId, DateTime? lastRunDate)
            => this.CallAsync("RepositoryMonitors_SetLastRunDate", repositoryMonitorId, lastRunDate);
        /// <summary>Stores the branch's state; a null state removes it.</summary>
        public Task RepositoryMonitors_SetStateAsync(int? repositoryMonitorId, int? applicationId, string branchName, string stateConfiguration)
            => this.CallAsync("RepositoryMonitors_SetState", repositoryMonitorId, applicationId, branchName, stateConfiguration);
    }
}
