/*
 * Polls source repositories on cron schedules and queues a build for every included branch whose
 * latest commit differs from the last one recorded. RunAsync runs once per timed cycle. It starts
 * one subtask per monitor that is due before the next cycle, or one subtask for a monitor ID
 * passed in as the argument. Each subtask expands the monitor's settings into one entry per
 * application, asks the repository for the current commit of each branch, and compares those
 * commits with the stored states. Build executions, their variables, state updates and the
 * last-run date are written in one database transaction per application.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Extensibility.RepositoryMonitors;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web;
using Privobex.Diagnostics;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.RepositoryMonitors;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    /// <summary>
    /// Background task runner that the service schedules on TimedInterval; each monitor check runs
    /// as a subtask keyed by the monitor ID.
    /// </summary>
    [Category("Automatic Builds")]
    [DisplayName("Repository Monitor")]
    internal sealed class RepositoryMonitorRunner : TaskRunnerWithLoupe
    {
        /// <summary>
        /// The cycle length in seconds comes from configuration, so a throttle of 60 gives a
        /// 60-second cycle. The same value bounds how far ahead GetNextRunTime looks.
        /// </summary>
        public override TimeSpan? TimedInterval => new TimeSpan(0, 0, BuildMasterConfig.Service.RepositoryMonitorThrottle);

        protected override async Task RunAsync(CancellationToken cancellationToken, object arguments)
        {
            // An int argument checks that one monitor right away. This path skips GetNextRunTime,
            // so the monitor's cron schedule and active flags are not consulted.
            if (arguments is int triggerId)
            {
                LogSink.LogDebug(this, "Triggering specific repository monitor ID: " + triggerId);
                this.StartSubtask(triggerId, s => this.CheckRepositoryAsync(s, DateTimeOffset.Now), "Repo monitor ID: " + triggerId);
            }
            else
            {
                LogSink.LogDebug(this, "Fetching repository monitors and last recorded states...");
                // Passing null fetches every monitor; the inactive ones are filtered out below,
                // not by this query.
                var monitors = await DB.RepositoryMonitors_GetRepositoryMonitorsAsync(null);
                LogSink.LogDebug(this, $"Found {monitors.Count} active repository monitors.");

                foreach (var monitor in monitors)
                {
                    // Null means the monitor or its application is inactive, or its next cron time
                    // falls after the next cycle starts and will be handled then.
                    DateTimeOffset? scheduledTime = this.GetNextRunTime(monitor);
                    if (scheduledTime == null)
                        continue;

                    // The subtask is keyed by monitor ID, and the scheduled time is captured so
                    // the subtask can wait until that moment before checking.
                    this.StartSubtask(monitor.RepositoryMonitor_Id, s => this.CheckRepositoryAsync(s, scheduledTime.Value), monitor.RepositoryMonitor_Name);
                }
            }
        }

        /// <summary>
        /// Runs one monitor for every application it applies to. It first waits for the scheduled
        /// time, then processes each application independently, and finally disposes any remote
        /// agents it created.
        /// </summary>
        private async Task CheckRepositoryAsync(TaskRunnerSubtask<int> subtask, DateTimeOffset startTime)
        {
            var waitTime = startTime - DateTimeOffset.Now;
            // Start times less than 5 seconds away run at once. For example, a time 90 seconds
            // ahead waits 90 seconds, and a time 3 seconds ahead or in the past does not wait at
            // all.
            if (waitTime > new TimeSpan(0, 0, 5))
            {
                // If the subtask is cancelled while waiting, the delay throws and no repository is
                // checked.
                await Task.Delay(waitTime, subtask.CancellationToken);
            }

            // One agent per server is shared across all applications in this run, so a group-wide
            // monitor with many applications on one server opens only one connection. The finally
            // block below disposes them.
            var cachedAgents = new SortedList<int, Privobex.Extensibility.Agents.Agent>();

            async ValueTask<Privobex.Extensibility.Agents.Agent> GetAgentAsync(int serverId)
            {
                if (cachedAgents.TryGetValue(serverId, out var cachedAgent))
                    return cachedAgent;

                var agent = await Factory.CreateAgentAsync(serverId);
                cachedAgents.Add(serverId, agent);
                return agent;
            }

            try
            {
                // Yields one entry per target application, or a single entry with a null
                // application for system-only monitors.
                var configurations = await RepositoryMonitorApplication.GetRepositoryMonitorApplicationsAsync(subtask.Id);
                foreach (var monitor in configurations)
                {
                    // Each application has its own try block, so one failure is logged and the
                    // remaining applications are still checked.
                    try
                    {
                        // The configuration is deserialized again for each application because
                        // variable expansion below writes application-specific values into the
                        // object.
                        var r = Persistence.DeserializeFromPersistedObjectXml<RepositoryMonitor>(monitor.RepositoryMonitor.RepositoryMonitor_Configuration, true);
                        foreach (var prop in Persistence.GetPersistentProperties(r.GetType(), false))
                        {
                            // Only persisted string properties are expanded, and properties marked
                            // with DisableVariableExpansionAttribute keep their literal text.
                            if (prop.PropertyType == typeof(string) && !Attribute.IsDefined(prop, typeof(Privobex.Extensibility.DisableVariableExpansionAttribute)))
                            {
                                var value = (string)prop.GetValue(r);
                                if (!string.IsNullOrWhiteSpace(value))
                                {
                                    // Variables resolve in the scope of the application's group,
                                    // the application and the execution server. An
                                    // application-less entry passes null for both application and
                                    // group.
                                    var evaluatedValue = await Privobex.ExecutionEngine.Variables.ProcessedString.Parse(value).EvaluateValueAsync(
                                        new BuildMasterVariableEvaluationContext(
                                            new Privobex.BuildMaster.Extensibility.SimpleBuildMasterContext(monitor.Application?.ApplicationGroup_Id, monitor.Application?.Application_Id, null, null, monitor.RepositoryMonitor.ExecuteOn_Server_Id, null, null, null, null, null),
                                            variables: null
                                        )
                                    );
                                    prop.SetValue(r, evaluatedValue.AsString());
                                }
                            }
                        }
                        // Credential-aware monitors load their credential values only after
                        // expansion, so credential names may themselves contain variables.
                        if (r is IHasCredentials credsMonitor)
                        {
                            credsMonitor.SetValues();
                        }

                        var storedBranchStates = monitor.States;
                        // A monitor with an execution server runs through a cached agent for that
                        // server; otherwise the repository is queried from the local machine.
                        var context = new RepositoryMonitorContext(monitor.Application?.Application_Id, monitor.RepositoryMonitor.ExecuteOn_Server_Id != null 
                            ? await GetAgentAsync(monitor.RepositoryMonitor.ExecuteOn_Server_Id.Value) 
                            : new LocalAgent(), subtask.CancellationToken);

                        // Returns a map from branch name to that branch's current commit.
                        var currentBranchStates = await r.GetCurrentCommitsAsync(context);
                        // Every write for this application commits together; CommitTransaction is
                        // reached only if all triggers and state updates succeed.
                        using (var db = new Context())
                        {
                            db.BeginTransaction();

                            // Creates a build-trigger execution for the monitor's plan and, when
                            // required, attaches commit and branch variables to the new execution
                            // ID.
                            async Task TriggerBuildAsync(string branch, RepositoryCommit state)
                            {
                                int defPlanId = (await db.Executions_CreateBuildTriggerExecutionAsync(
                                    monitor.RepositoryMonitor.Plan_Name,
                                    monitor.Application?.Application_Id,
                                    monitor.RepositoryMonitor.RepositoryMonitor_Id,
                                    null,
                                    BuildMasterConfig.Service.HighAvailabilityMode,
                                    null
                                )).Value;
                                // Variables are created when the monitor asks for them or when a
                                // plan name is set.
                                if (monitor.RepositoryMonitor.CreateVariables_Indicator || !string.IsNullOrEmpty(monitor.RepositoryMonitor.Plan_Name))
                                {
                                    var overrideVariables = new Dictionary<Privobex.ExecutionEngine.RuntimeVariableName, Privobex.ExecutionEngine.RuntimeValue>();
                                    var commitVariables = state.GetRuntimeVariables();
                                    if (commitVariables != null)
                                    {
                                        foreach (var kvp in commitVariables)
                                        {
                                            overrideVariables[kvp.Key] = kvp.Value;
                                        }
                                    }
                                    // Branch is written after the commit variables, so it replaces
                                    // any commit variable with the same name.
                                    overrideVariables[new Privobex.ExecutionEngine.RuntimeVariableName("Branch", Privobex.ExecutionEngine.RuntimeValueType.Scalar)] = branch;
                                    await Util.Variables.CreateDeploymentVariablesAsync(defPlanId, overrideVariables, db);
                                }
                            }

                            // A null commit is stored as null XML, which marks the branch as gone.
                            // System-level entries use application ID 0, matching the lookup key
                            // used when states are loaded.
                            Task SetStateAsync(string branch, RepositoryCommit state)
                            {
                                return db.RepositoryMonitors_SetStateAsync(
                                    monitor.RepositoryMonitor.RepositoryMonitor_Id,
                                    monitor.Application?.Application_Id ?? 0,
                                    branch,
                                    state != null ? Persistence.SerializeToPersistedObjectXml(state) : null
                                );
                            }

                            // Branches excluded by the filter are neither built nor recorded.
                            foreach (var currentState in currentBranchStates)
                            {
                                if (monitor.IsBranchIncluded(currentState.Key))
                                {
                                    if (storedBranchStates.TryGetValue(currentState.Key, out var branchState))
                                    {
                                        // The stored commit is deserialized and compared by
                                        // Equals. If the stored commit is abc and the current one
                                        // is def, a build is triggered and def is saved; if both
                                        // are abc, nothing happens.
                                        if (!Persistence.DeserializeFromPersistedObjectXml<RepositoryCommit>(branchState.RepositoryState_Configuration, true).Equals(currentState.Value))
                                        {
                                            await TriggerBuildAsync(currentState.Key, currentState.Value);
                                            await SetStateAsync(currentState.Key, currentState.Value);
                                        }
                                    }
                                    else
                                    {
                                        // A branch with no stored state counts as new and triggers
                                        // a build straight away.
                                        await TriggerBuildAsync(currentState.Key, currentState.Value);
                                        await SetStateAsync(currentState.Key, currentState.Value);
                                    }
                                }
                            }

                            // Stored branches that the repository no longer reports get a null
                            // state, so if such a branch reappears its stored commit no longer
                            // matches.
                            foreach (var removedBranch in storedBranchStates.Keys)
                            {
                                if (!currentBranchStates.ContainsKey(removedBranch))
                                {
                                    await SetStateAsync(removedBranch, null);
                                }
                            }

                            // The last-run time is recorded in UTC inside the same transaction,
                            // even when nothing changed.
                            await db.RepositoryMonitors_SetLastRunDateAsync(monitor.RepositoryMonitor.RepositoryMonitor_Id, DateTime.UtcNow);
                            db.CommitTransaction();
                        }
                    }
                    catch (Exception ex)
                    {
                        // An application-less entry is reported as "(system)".
                        LogSink.LogError(subtask, $"Unhandled exception checking repository monitor {monitor.RepositoryMonitor.RepositoryMonitor_Name} for {AH.CoalesceString(monitor.Application?.Application_Name, "(system)")}.", ex);
                    }
                }
            }
            finally
            {
                // Disposal errors are swallowed so one failing agent does not stop the others from
                // being disposed or hide an earlier exception.
                foreach (var a in cachedAgents.Values)
                {
                    try { a.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Returns the monitor's next cron fire time if it falls before the next cycle would start,
        /// and null otherwise.
        /// </summary>
        private DateTimeOffset? GetNextRunTime(RepositoryMonitors_Extended monitor)
        {
            if (!monitor.Active_Indicator) return null;
            // A null application flag passes, so monitors with no application are still scheduled;
            // only an explicit false skips them.
            if (monitor.Application_Active_Indicator.HasValue && !monitor.Application_Active_Indicator.Value) return null;

            // Quartz builds a trigger from the cron text and computes only its first upcoming fire
            // time, with no calendar exclusions.
            IReadOnlyList<DateTimeOffset> executions = Quartz.TriggerUtils.ComputeFireTimes((Quartz.Spi.IOperableTrigger)Quartz.TriggerBuilder.Create().WithCronSchedule(monitor.CronExpression_Text).Build(), null, 1);
            if (executions.Count == 0)
                return null;

            DateTimeOffset nextRunTime = executions[0];
            var timedInterval = this.TimedInterval ?? new TimeSpan(0, 0, 1000);
            var nextCycle = DateTimeOffset.UtcNow + timedInterval;
            // With a 60-second cycle, a fire time 40 seconds away is returned and waited for in
            // the subtask. A fire time 2 minutes away returns null and is picked up by a later
            // cycle.
            if (nextRunTime < nextCycle)
                return nextRunTime;

            return null;
        }

        /// <summary>
        /// Passed to the monitor's GetCurrentCommitsAsync; it carries the agent to run on, the
        /// subtask's cancellation token and the application ID.
        /// </summary>
        private sealed class RepositoryMonitorContext : IRepositoryMonitorContext
        {
            public RepositoryMonitorContext(int? applicationId, Privobex.Extensibility.Agents.Agent agent, CancellationToken cancellationToken)
            {
                this.Agent = agent;
                this.CancellationToken = cancellationToken;
                this.ApplicationId = applicationId;
            }
            public Privobex.Extensibility.Agents.Agent Agent { get; }
            public CancellationToken CancellationToken { get; }
            public int? EnvironmentId { get; }
            public int? ApplicationId { get; }
        }

        /// <summary>
        /// Pairs one monitor with one target application, that application's stored branch states
        /// and the monitor's compiled branch filter.
        /// </summary>
        private sealed class RepositoryMonitorApplication
        {
            private readonly Regex branchFilterRegex;

            private RepositoryMonitorApplication(Applications_Extended application, RepositoryMonitors_Extended repositoryMonitor, IReadOnlyDictionary<string, RepositoryMonitorStates> states, Regex branchFilterRegex)
            {
                this.Application = application;
                this.RepositoryMonitor = repositoryMonitor;
                this.States = states;
                this.branchFilterRegex = branchFilterRegex;
            }
            public Applications_Extended Application { get; }
            public RepositoryMonitors_Extended RepositoryMonitor { get; }
            public IReadOnlyDictionary<string, RepositoryMonitorStates> States { get; }

            /// <summary>
            /// Without a filter, every branch is included.
            /// </summary>
            public bool IsBranchIncluded(string branchName)
            {
                return this.branchFilterRegex?.IsMatch(branchName) ?? true;
            }

            /// <summary>
            /// Loads the monitor and all its stored states, compiles the branch filter, and
            /// resolves which applications the monitor covers.
            /// </summary>
            public static async Task<IEnumerable<RepositoryMonitorApplication>> GetRepositoryMonitorApplicationsAsync(int repositoryMonitorId)
            {
                RepositoryMonitors_Extended monitor;
                ILookup<int, RepositoryMonitorStates> statesByApplication;
                Regex branchFilterRegex = null;
                using (var db = new Context())
                {
                    (var monitors, var states) = await db.RepositoryMonitors_GetRepositoryMonitorAsync(repositoryMonitorId);
                    // First throws if no monitor row exists for this ID.
                    monitor = monitors.First();
                    // The monitor type's properties attribute decides whether it is system-only;
                    // types without the attribute get the default settings.
                    var properties = CustomAttributeExtensions.GetCustomAttribute<RepositoryMonitorPropertiesAttribute>(Persistence.DeserializeFromPersistedObjectXml<RepositoryMonitor>(monitor.RepositoryMonitor_Configuration, true).GetType()) ?? new RepositoryMonitorPropertiesAttribute();
                    // States are grouped by application ID, with 0 as the key for system-level
                    // states.
                    statesByApplication = states.ToLookup(s => s.Application_Id);
                    if (!string.IsNullOrWhiteSpace(monitor.BranchFilter_Text))
                    {
                        // Anchors the filter so it must match the whole branch name. Any anchors
                        // the user typed are trimmed first, and the group keeps alternation
                        // anchored: "main|dev" becomes "^(main|dev)$", and "^release/.*$" becomes
                        // "^(release/.*)$".
                        string pattern = $"^({monitor.BranchFilter_Text.TrimStart('^').TrimEnd('$')})$";
                        // A match that runs past the 10-second timeout throws, which the
                        // per-application catch logs.
                        branchFilterRegex = new Regex(pattern, RegexOptions.Singleline, TimeSpan.FromSeconds(10));
                    }

                    IEnumerable<Applications_Extended> applications;
                    if (properties.SystemOnly)
                    {
                        // A single null application makes the monitor run once at system level.
                        applications = new Applications_Extended[] { null };
                    }
                    else if (monitor.Application_Id.HasValue)
                    {
                        // A monitor tied to one application covers only that application.
                        applications = new[] { ApplicationCache.GetApplication(monitor.Application_Id.Value) };
                    }
                    else
                    {
                        var allApplications = ApplicationCache.GetApplications(false);
                        if (monitor.ApplicationGroup_Id.HasValue)
                        {
                            var groups = new ApplicationGroupChain((await db.ApplicationGroups_GetApplicationGroupsAsync()).ToSortedList(g => g.ApplicationGroup_Id));
                            // For a group monitor, applications in that group or any of its
                            // descendant groups are included; applications with no group are
                            // excluded.
                            applications = allApplications.Where(a => a.ApplicationGroup_Id.HasValue && ((a.ApplicationGroup_Id.Value == monitor.ApplicationGroup_Id.Value) || groups.IsDescendantOfGroup(monitor.ApplicationGroup_Id.Value, a.ApplicationGroup_Id.Value)));
                        }
                        else
                        {
                            applications = allApplications;
                        }
                    }

                    // Each application receives only its own states, keyed by branch name without
                    // regard to case. A null application uses the key-0 states.
                    return applications.Select(a => new RepositoryMonitorApplication(a, monitor, statesByApplication[a?.Application_Id ?? 0].ToDictionary(s => s.Branch_Name, StringComparer.OrdinalIgnoreCase), branchFilterRegex));
                }
            }
        }
    }
}
