/*
 * Runs one pass of resource monitoring on a timed interval. It syncs CI project resources, loads
 * every resource monitor with its stored states, and sorts the active ones into scheduled jobs,
 * Git repository monitors, CI project monitors and all others. A scheduled job that falls due
 * before the next pass gets its own subtask, which waits for the cron time and then fires the
 * monitor's trigger. For Git monitors, each repository's remote branches (and, for service
 * repositories, its pull requests) are saved first; then each group compares the states reported
 * now against the stored ones, scope by scope. A new or changed scope on a monitor that has run
 * before goes through MaybeCreateExecutionAsync, and the reported states then replace the stored
 * ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.TableTypes;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.Extensibility.CIServers;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ResourceMonitors;
using Quartz;

#nullable enable

namespace Privobex.BuildMaster.Windows.ServiceApplication;

/// <summary>
/// A background task whose subtasks are keyed by resource monitor ID, matching the int type
/// argument; only scheduled jobs are started as subtasks.
/// </summary>
[Category("Automatic Builds")]
[DisplayName("Resource Monitor")]
[Description("Monitors Git repositories, CI servers, and other resources for new activity like commits and builds, then triggers an action like creating a build or deployment")]
internal sealed class ResourceMonitorRunner : TaskRunnerWithSubtasks<int>
{
    /// <summary>
    /// ResourceMonitorThrottle is read as a number of seconds. The same span also sets the window
    /// for scheduled jobs: a cron time is only acted on if it falls before now plus this interval.
    /// </summary>
    public override TimeSpan TimedInterval => new TimeSpan(0, 0, BuildMasterConfig.Service.ResourceMonitorThrottle);

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        if (BuildMasterConfig.Service.ShutdownPreparationEnabled)
        {
            this.LogInformation("Skipping task because Shutdown Preparation mode is currently enabled.");
            return;
        }

        // Cleared at the start of each pass, so the pipeline lookups made by DoBuildWithPipeline
        // triggers during this pass start from a fresh cache.
        PipelineCache.InvalidateAll();

        // Runs to completion before the monitors are loaded, so the monitors evaluated below see
        // the CI projects as this sync left them.
        await this.SyncCISecureResourcesAsync(cancellationToken);

        // States come back as a flat list for all monitors; the lookup built below groups them by
        // monitor ID, so each monitor receives only its own.
        var (monitors, states) = DB.ResourceMonitors_GetResourceMonitors();
        this.LogInformation($"{monitors.Count} Resource Monitors loaded.");

        //filter out gitMonitors and add any scheduledJobs to be running in subTasks
        var gitMonitors = new List<ResourceMonitorModel>();
        var defaultMonitors = new List<ResourceMonitorModel>();
        var customMonitors = new List<ResourceMonitorModel>();

        // Pre-compute state lookups before the loop
        var stateLookup = states.ToLookup(s => s.ResourceMonitor_Id);

        // Monitors marked inactive are never evaluated, and their stored states are left
        // untouched.
        foreach (var m in monitors
            .Where(m => m.Inactive_Indicator != YNIndicator.Yes)
        )
        {
            // When no model can be built for a monitor, the monitor is skipped silently on this
            // pass.
            var model = ResourceMonitorModel.TryCreate(m, stateLookup[m.ResourceMonitor_Id], this);

            if (model is not null)
            {
                switch (model.Monitor)
                {
                    case ScheduledJobMonitor smon:
                        // Returns a time only if the next cron firing falls within the current
                        // interval. A job whose next firing is later gets no subtask now; a later
                        // pass picks it up once that time falls inside the window.
                        var nextRunTime = GetNextRunTime(smon, this.TimedInterval);
                        if (nextRunTime is not null)
                        {
                            this.LogDebug($"Creating execution for scheduled job on monitor (ID=\"{m.ResourceMonitor_Id}\")...");

                            // The lambda captures model and nextRunTime from this iteration, so
                            // each subtask runs the job it was created for.
                            this.StartSubtask(
                                m.ResourceMonitor_Id,
                                s => RunScheduledJob(s, nextRunTime.Value, model),
                                model.Trigger.ToString());
                        }
                        else
                        {
                            this.LogDebug($"Scheduled job (ID=\"{m.ResourceMonitor_Id}\") is not within the execution interval.");
                        }
                        break;

                    case GitRepositoryMonitor:
                        gitMonitors.Add(model);
                        break;

                    case CIProjectMonitor:
                        customMonitors.Add(model);
                        break;

                    default:
                        defaultMonitors.Add(model);
                        break;
                }
            }
        }

        // One task at most per non-empty group. The groups are started together and awaited with
        // WhenAll, while the monitors within a group are evaluated one after another.
        var tasks = new List<Task>(3);
        if (gitMonitors.Count > 0) tasks.Add(Task.Run(async () =>
        {
            // The branch data must be stored before the Git monitors are evaluated, which is why
            // both steps sit in one task and run in this order.
            await EvaluateGitMonitorsAsync(gitMonitors);
            await this.EvaluateMonitorsAsync(gitMonitors, cancellationToken);
        }, cancellationToken));
        if (customMonitors.Count > 0) tasks.Add(this.EvaluateMonitorsAsync(customMonitors, cancellationToken));
        if (defaultMonitors.Count > 0) tasks.Add(this.EvaluateMonitorsAsync(defaultMonitors, cancellationToken));
        await Task.WhenAll(tasks);

        async Task EvaluateGitMonitorsAsync(IEnumerable<ResourceMonitorModel> gitMonitorModels)
        {
            // Several monitors can share a repository; this set makes sure each secure resource is
            // queried once per pass.
            var synched = new HashSet<int>();

            foreach (var monitorInfo in gitMonitorModels)
            {
                if (monitorInfo.ResourceInfo == null)
                    continue;

                // The set is only updated for Git repositories because of the short-circuit. A
                // resource already synced this pass makes Add return false, so it is skipped.
                if (monitorInfo.Resource is GitRepository gitRepository && synched.Add(monitorInfo.ResourceInfo.SecureResource_Id))
                {
                    try
                    {
                        var credContext = new Privobex.Extensibility.Credentials.CredentialResolutionContext(monitorInfo.ResourceInfo.Application_Id);

                        this.LogDebug($"Loading remote branches from \"{monitorInfo.ResourceInfo.SecureResource_Name}\"...");

                        var remoteBranches = new List<GitRemoteBranch>();
                        await foreach (var remote in gitRepository.GetRemoteBranchesAsync(credContext, cancellationToken))
                        {
                            this.LogDebug($"{remote.Name}: {remote.Target}");
                            remoteBranches.Add(remote);
                        }

                        var pullRequests = new List<GitPullRequest>();
                        if (gitRepository is GitServiceRepository gitServiceRepository)
                        {
                            this.LogDebug($"Loading pull requests for \"{monitorInfo.ResourceInfo.SecureResource_Name}\"...");

                            await foreach (var pullRequest in gitServiceRepository.GetPullRequestsAsync(credContext, false, cancellationToken))
                            {
                                this.LogDebug($"#{pullRequest.Id} ({pullRequest.Title}): {pullRequest.FromBranch} to {pullRequest.ToBranch}");
                                pullRequests.Add(pullRequest);
                            }
                        }

                        // A branch is flagged as having an open pull request when any loaded pull
                        // request comes from a branch of the same name, ignoring case. For
                        // example, a pull request from "Feature/X" marks the branch "feature/x"
                        // with Yes.
                        await DB.RemoteRepositories_UpdateRemoteRepositoryAsync(
                            monitorInfo.ResourceInfo.SecureResource_Id,
                            remoteBranches.Select(b => new RemoteRepositoryBranchData
                            {
                                GitBranch_Name = b.Name,
                                GitCommit_Hash = b.Target.ToArray(),
                                OpenPullRequest_Indicator = pullRequests.Any(p => string.Equals(p.FromBranch, b.Name, StringComparison.OrdinalIgnoreCase)) ? YNIndicator.Yes : YNIndicator.No
                            })
                        );
                    }
                    catch (Exception ex)
                    {
                        // A failure here is logged and the loop moves on to the next repository.
                        // The Git monitors are still evaluated afterwards against whatever the
                        // database already holds.
                        this.LogError($"An unexpected error occurred while checking Git repository \"{monitorInfo.ResourceInfo.SecureResource_Name}\" at \"{monitorInfo.ResourceInfo.Credential_Name}\"", ex);
                    }
                }
            }
        }
    }

    private async Task EvaluateMonitorsAsync(IEnumerable<ResourceMonitorModel> monitorModels, CancellationToken cancellationToken)
    {
        foreach (var model in monitorModels)
        {
            // A monitor without a resource is skipped before the state update, so its stored
            // states and run date stay as they are.
            if (model.Resource == null)
            {
                this.LogDebug($"Monitor (ID={model.MonitorInfo.ResourceMonitor_Id}) has no resource associated with it; skipping...");
                continue;
            }

            // On a first run the states are still collected and stored below, which gives the next
            // pass a baseline to compare against; they just trigger nothing.
            if (model.MonitorInfo.LastRun_Date == null)
            {
                this.LogDebug("First run, no executions will be triggered.");
            }

            var newStoredStates = new List<ResourceMonitorStateData>();
            Exception? runError = null;
            try
            {
                var context = new BuildMasterResourceMonitorContext(this, model);
                // Returns the current state for each scope of the monitor, such as one state per
                // branch or per CI scope.
                var newStates = await model.Monitor.GetCurrentStatesAsync(context, cancellationToken);

                foreach (var (scope, newState) in newStates)
                {
                    newStoredStates.Add(new ResourceMonitorStateData
                    {
                        Scope_Name = scope,
                        ResourceMonitorState_Configuration = Serialization.Persistence.SerializeToPersistedObjectXml(newState)
                    });

                    // An action fires only after a previous run, and only when the scope is absent
                    // from the stored states or its state is not equal to the stored one. An
                    // unchanged scope produces nothing.
                    if (model.MonitorInfo.LastRun_Date != null
                        && (!model.States.TryGetValue(scope, out var oldState) || !oldState.Equals(newState)))
                    {
                        // When TryGetValue fails, oldState is null, which is how a new scope is
                        // told apart from a changed one.
                        if (oldState != null)
                        {
                            this.LogDebug($"Changed detected \"{scope}\" scope: \"@{newState}\"...");
                        }
                        else
                        {
                            this.LogDebug($"New scope detected \"{scope}\": \"@{newState}\"...");
                        }

                        // If this call throws, control jumps to the catch. Scopes already handled
                        // keep their new states, and the remaining ones keep their stored states.
                        await MaybeCreateExecutionAsync(
                            model.MonitorInfo.ResourceMonitor_Id,
                            model.Trigger,
                            model.ResourceInfo?.SecureResource_Name,
                            model.MonitorInfo.Application_Id,
                            newState,
                            scope);
                    }
                }
            }
            catch (Exception ex)
            {
                runError = ex;
                this.LogError($"An unexpected error occurred while checking monitor ID={model.MonitorInfo.ResourceMonitor_Id}: {ex.Message}", ex);
                // A failed first run records nothing, so the next pass is a first run again; on a
                // later run the scopes not reached keep their stored states. The monitors after
                // this one in the group are still evaluated on this pass.
                if (model.MonitorInfo.LastRun_Date == null)
                    continue;
                // Scopes are matched by an exact, case-sensitive comparison of Scope_Name.
                newStoredStates.AddRange(model.States.Where(s => !newStoredStates.Any(n => n.Scope_Name == s.Key)).Select(s => new ResourceMonitorStateData
                {
                    Scope_Name = s.Key,
                    ResourceMonitorState_Configuration = Serialization.Persistence.SerializeToPersistedObjectXml(s.Value)
                }));
            }

            // The stored state set is replaced with exactly the states reported now (after an
            // error, with the stored states of the scopes not reached); a scope that no longer
            // appears is dropped and will count as new if it comes back.
            await DB.ResourceMonitors_UpdateStatesAsync(
                model.MonitorInfo.ResourceMonitor_Id,
                (IEnumerable<ResourceMonitorStateData>)newStoredStates,
                runError?.Message,
                runError?.StackTrace);
            runError = null;
        }
    }

    private async Task SyncCISecureResourcesAsync(CancellationToken cancellationToken)
    {
        var secureResources = await DB.SecureResources_GetSecureResourcesAsync();
        foreach (var model in secureResources)
        {
            // Every secure resource is tried as a CI project; those whose configuration does not
            // deserialize to one are passed over.
            if (Serialization.Persistence.TryDeserializeFromPersistedObjectXml<CIProject>(model.Configuration_Xml, out var ciProject, true))
            {
                // The credential name is copied from the secure resource record onto the
                // deserialized project before the sync.
                ciProject.CredentialName = model.Credential_Name;
                await CIProjectMonitor.SyncCIProjectAsync(ciProject, model, this, cancellationToken);
            }
        }
    }

    private static async Task RunScheduledJob(SubtaskContext context, DateTimeOffset startTime, ResourceMonitorModel monitorInfo)
    {
        // Both values are compared as instants, so mixing local time here with the UTC-based cron
        // time gives the correct gap.
        var timeTillRunTime = startTime - DateTimeOffset.Now;

        // Waits only when the run time is more than five seconds away. For example, a time 30
        // seconds off waits 30 seconds, while one 3 seconds off or already passed runs at once.
        if (timeTillRunTime > new TimeSpan(0, 0, 5))
        {
            // If the subtask is cancelled while waiting, the delay throws and neither the action
            // nor the state update runs.
            await Task.Delay(timeTillRunTime, context.CancellationToken);
        }

        // No state or scope is passed, so a DoBuildInRelease trigger matches every active release
        // and no Git or CI info is set on the build.
        await MaybeCreateExecutionAsync(monitorInfo.MonitorInfo.ResourceMonitor_Id, monitorInfo.Trigger, resourceName: null, monitorInfo.MonitorInfo.Application_Id, state: null, stateScope: null);
        // A scheduled job keeps no states; this records the run's date.
        await DB.ResourceMonitors_UpdateStatesAsync(monitorInfo.MonitorInfo.ResourceMonitor_Id, [], null, null);
    }
    private static DateTimeOffset? GetNextRunTime(ScheduledJobMonitor smon, TimeSpan interval)
    {
        var trigger = Quartz.TriggerBuilder
            .Create()
            .WithCronSchedule(smon.CronExpression)
            .Build();
        // The cast is required by ComputeFireTimes. A null calendar excludes no times, and asking
        // for one firing yields only the next time the cron expression fires.
        var runTimes = Quartz.TriggerUtils.ComputeFireTimes((Quartz.Spi.IOperableTrigger)trigger, null, 1);
        if (runTimes.Count == 0)
            return null;

        var nextRunTime = runTimes[0];

        //will the next execution happen before the next service interval?
        var nextInterval = DateTimeOffset.UtcNow + interval;
        // For example, with a 60-second interval, a firing in 40 seconds is returned, while one in
        // 3 minutes yields null.
        if (nextRunTime < nextInterval)
            return nextRunTime;

        return null;
    }

    /// <summary>
    /// Performs the trigger's action for one state change or scheduled run. At most one execution
    /// is handed to the dispatcher at the end; if no branch sets executionId, the call only creates
    /// records, or nothing at all.
    /// </summary>
    private static async Task MaybeCreateExecutionAsync(int resourceMonitorId, ResourceMonitorTrigger trigger, string? resourceName, int? applicationId, ResourceMonitorState? state, string? stateScope)
    {
        Dictionary<string, string>? stateVariables = null;
        using var db = new DB.Context();
        int? executionId = null;

        // Active releases are matched according to the kind of state. For Git branches, matching
        // is by pipeline pattern, by release-number pattern, or by an exact repository and branch
        // name. For CI builds, it is by CI project and scope. Without a state, every active
        // release matches.
        if (trigger.TriggerAction == TriggerAction.DoBuildInRelease)
        {
            // we're going to do this based on the release.
            var releases = db.Releases_GetReleasesSlim(applicationId, "Active")
                .Where(r => state switch
                {
                    GitBranchState => trigger.ReleaseMatching switch
                    {
                        ReleaseMatching.ByPipeline => ResourceMonitorRunner.Matches(r.Pipeline_Name, trigger.ReleaseMatchPipeline),
                        ReleaseMatching.ByNumber => ResourceMonitorRunner.Matches(r.Release_Number, trigger.ReleaseMatchNumber),
                        _ => r.GitRepository_Name == resourceName && r.GitBranch_Name == stateScope
                    },
                    CILatestBuildState => r.CIProject_Name == resourceName && r.CIScope_Name == stateScope,
                    _ => true
                })
                .ToList();

            // A release is created only when none matched and a number pattern is set; with no
            // pattern and no match, nothing happens.
            if (releases.Count == 0 && trigger.NewReleaseNumberPattern != null)
            {
                var pipelineId = RaftItemId.TryParse(RaftItemType.Pipeline, applicationId, trigger.NewReleasePipeline);

                // does this destination pipeline exist
                if (pipelineId == null)
                    return;

                var loadResults = await Pipeline.LoadFromRaftAsync(pipelineId);
                if (!loadResults.Valid || !loadResults.Pipeline.ValidatePipeline(pipelineId).Valid)
                    return;

                // For example, the pattern "2.1.*" gives the base "2.1.". The release number then
                // comes from the first existing release the query returns that starts with "2.1.",
                // or from "2.1.0" when there is none.
                var relNumBase = trigger.NewReleaseNumberPattern.TrimEnd('*');

                var lastRel = db.Releases_GetReleasesSlim(applicationId).Where(r => r.Release_Number.StartsWith(relNumBase, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                var lastRelNumber = lastRel?.Release_Number ?? relNumBase + "0";
                var app = await DB.Applications_GetApplicationAsync(applicationId, null);

                var newReleaseNumber = API.Releases.GetNextReleaseNumber(lastRelNumber, app.ReleaseNumber_Scheme_Name);
                // The number actually created is returned and used from here on, rather than the
                // computed one.
                var actualRelNumber = API.Releases.CreateRelease(applicationId: app.Application_Id, pipelineName: trigger.NewReleasePipeline, releaseNumber: newReleaseNumber, context: db);

                var newRelease = db.Releases_GetReleaseSlim(applicationId, actualRelNumber);
                await SetReleaseVariables(newRelease.Release_Id);

                //Build it
                var build = await BuildModel.CreateBuildAsync(applicationId: applicationId, releaseNumber: actualRelNumber, buildNumber: null, pipelineName: trigger.NewReleasePipeline, buildVariables: stateVariables, context: db);
                await SetBuildVariables(build.BuildId);
                // The build is promoted and deployed only when it may enter the first stage of its
                // pipeline; otherwise it stays created but undeployed.
                if (await build.CanPromoteAsync(build.Pipeline.Stages[0].Name))
                {
                    var plan = await build.PromoteBuildAsync(build.Pipeline.Stages[0].Name);
                    executionId = await build.DeployBuildAsync(plan);
                }
            }
            else
            {
                // Every matching release gets its own build. executionId ends up holding the last
                // deployment made, and that is the one passed to the dispatcher.
                foreach (var release in releases)
                {
                    var build = await BuildModel.CreateBuildAsync(applicationId: applicationId, releaseNumber: release.Release_Number, buildNumber: null, pipelineName: release.Pipeline_Name, buildVariables: stateVariables, context: db);
                    await SetBuildVariables(build.BuildId);
                    if (await build.CanPromoteAsync(build.Pipeline.Stages[0].Name))
                    {
                        var plan = await build.PromoteBuildAsync(build.Pipeline.Stages[0].Name);
                        executionId = await build.DeployBuildAsync(plan);
                    }
                }
            }
        }

        else if (trigger.TriggerAction == TriggerAction.DoBuildWithPipeline)
        {
            // A trigger of this kind without a filter throws. Inside EvaluateMonitorsAsync, that
            // lands in its catch and is recorded as the monitor's run error.
            if (trigger.PipelineFilter == null)
                throw new InvalidOperationException("No Pipeline Filter on Trigger for monitor:" + resourceMonitorId);

            // The application ID must be present here, since .Value throws on a null nullable. The
            // first valid pipeline whose name matches the wildcard filter is used.
            var results = PipelineCache.GetPipelinesAccessibleToApplication(applicationId!.Value).Where(p => p.Valid && ResourceMonitorRunner.Matches(p.Name, trigger.PipelineFilter)).FirstOrDefault();
            if (!(results?.Valid ?? false))
                return;

            var build = await BuildModel.CreateBuildAsync(applicationId: applicationId, releaseNumber: null, buildNumber: null, pipelineName: results!.ToAppRelativeId(applicationId), buildVariables: stateVariables, context: db);
            await SetBuildVariables(build.BuildId);
            if (await build.CanPromoteAsync(build.Pipeline.Stages[0].Name))
            {
                var plan = await build.PromoteBuildAsync(build.Pipeline.Stages[0].Name);
                executionId = await build.DeployBuildAsync(plan);
            }
        }
        else if (trigger.TriggerAction == TriggerAction.DoBuildWithScript)
        {
            // The named server must exist; otherwise this throws instead of creating an ad hoc
            // build.
            var server = db.Servers_GetServerByName(trigger.ServerName)
                ?? throw new InvalidOperationException($"Unknown server name ({trigger.ServerName}) on monitor:{resourceMonitorId}");
            var build = await BuildModel.CreateAdHocBuildAsync(applicationId: applicationId, buildNumber: null, buildVariables: stateVariables, context: db);
            await SetBuildVariables(build.BuildId);
            executionId = await build.DeployAdHocBuildAsync(trigger.ScriptName!, server.Server_Id);
        }
        else if (trigger.TriggerAction == TriggerAction.DoCustomScript)
        {
            // A custom script gets an execution directly, with no build. The Branch/Commit or
            // CIScope/CIBuildId deployment variables are attached to that execution below.
            var newExecutionId = await db.Executions_CreateBuildTriggerExecutionAsync(
                trigger.ScriptName!,
                applicationId,
                resourceMonitorId,
                BuildMasterConfig.Service.HighAvailabilityMode
            );

            executionId = newExecutionId.Value;
            await SetDeploymentVariables(executionId.Value);
        }

        // Only an execution that was actually created is dispatched, by asking the service to run
        // the "Execution Dispatcher" task for that ID.
        if (executionId != null)
            BuildMasterServiceMessengerServer.RunTaskRunner("Execution Dispatcher", executionId);

        async Task SetBuildVariables(int buildId)
        {
            if (state is GitBranchState gb)
            {
                // The branch name is the scope and the commit comes from the branch state, both
                // tied to the repository's resource name.
                await db.Builds_SetGitInfoAsync(buildId, resourceName!, stateScope, gb.ToArray());
            }
            else if (state is CILatestBuildState cb)
            {
                await db.Builds_SetCIInfoAsync(buildId, resourceName!, cb.BuildId);
            }
            else if (stateVariables != null)
            {
                foreach (var kvp in stateVariables)
                    await db.Variables_CreateOrUpdateBuildVariableAsync(buildId, kvp.Key, "S", PrivobexLib.UTF8Encoding.GetBytes(kvp.Value), false, false);
            }

            // The Docker repository is recorded on every build the trigger creates when one is
            // configured, whatever the state type.
            if (!string.IsNullOrEmpty(trigger.DockerRepository))
            {
                await db.Builds_SetDockerInfoAsync(buildId, trigger.DockerRepository);
            }
        }

        // Release info only records the repository and branch, or the CI project and scope; there
        // is no commit, build ID or Docker data at this level.
        async Task SetReleaseVariables(int releaseId)
        {
            if (state is GitBranchState gb)
            {
                await db.Releases_SetGitInfoAsync(releaseId, repositoryName: resourceName!, branchName: stateScope);
            }
            else if (state is CILatestBuildState cb)
            {
                await db.Releases_SetCIInfoAsync(releaseId, projectName: resourceName!, scopeName: stateScope);
            }
        }

        async Task SetDeploymentVariables(int executionId)
        {
            IDictionary<string, string>? variables = null;

            if (state is GitBranchState gb)
            {
                // The keys are case-insensitive; an empty string stands in for a missing scope.
                variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Branch"] = stateScope ?? "",
                    ["Commit"] = gb.Hash
                };
            }
            else if (state is CILatestBuildState cb)
            {
                variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["CIScope"] = stateScope ?? "",
                    ["CIBuildId"] = cb.BuildId ?? ""
                };
            }
            else if (stateVariables != null)
                variables = stateVariables;

            if (variables != null)
            {
                foreach (var kvp in variables)
                    await db.Variables_CreateDeploymentVariableAsync(executionId, kvp.Key, "S", PrivobexLib.UTF8Encoding.GetBytes(kvp.Value), false, false);
            }
        }
    }

    /// <summary>
    /// Treats the pattern as a whole-string wildcard, where "*" matches any run of characters and
    /// everything else is literal, ignoring case. For example, "release-*" matches "Release-2.0"
    /// but not "prerelease-1". A null pattern never matches, and a null input is tested as an empty
    /// string.
    /// </summary>
    internal static bool Matches(string? input, string? pattern)
    {
        if (pattern == null)
            return false;

        // Escape turns "*" into "\*", and the Replace call turns that back into ".*"; the anchors
        // force the whole input to match.
        return Regex.IsMatch(input ?? string.Empty, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
    }
}
