/*
 * Checks the automatic promotion requirements of builds against the pipeline stages they have not
 * yet been promoted to, and writes each outcome to the database. RunAsync loads either one build
 * or all active builds. It resolves each build's pipeline once per run. For every unpromoted
 * stage, it starts one subtask per automatic requirement unless a subtask with the same
 * VerificationId is still running. Each subtask builds a PromotionContext from that id, asks the
 * requirement for its status, and records met and error flags with a description. A failed status
 * check is recorded as an error state rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [Category("Promotion Requirements")]
    [DisplayName("Pipeline Stage Validator")]
    [Description("Checks pipeline approval and requirement states.")]
    internal sealed class PipelineStageValidatorRunner : TaskRunnerWithSubtasks<VerificationId>
    {
        /// <summary>
        /// The throttle setting is read as seconds, since the constructor arguments are hours,
        /// minutes and seconds; a setting of 30 gives a 30-second interval.
        /// </summary>
        public override TimeSpan TimedInterval => new(0, 0, BuildMasterConfig.Service.PromotionRequirementVerifierThrottle);

        public static void Run() => BuildMasterServiceMessengerServer.RunTaskRunner("Pipeline Stage Validator", null);

        /// <summary>
        /// An int passed here reaches RunAsync as the ID of the single build to check.
        /// </summary>
        public static void Run(object arguments) => BuildMasterServiceMessengerServer.RunTaskRunner("Pipeline Stage Validator", arguments);

        protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
        {
            // Extensions must finish initializing before pipelines and their requirements are read
            // below.
            await ExtensionsManager.WaitForInitializationAsync();
            await using var db = new DB.Context();

            IEnumerable<Builds_Extended> builds;
            // Only a boxed int selects one build; null or any other argument falls back to every
            // active build.
            if (arguments is int buildId)
            {
                this.LogDebug($"Getting specified build (ID={buildId})...");
                builds = new[] { await db.Builds_GetBuildByIdAsync(buildId) };
            }
            else
            {
                this.LogDebug("Getting list of active builds...");
                builds = await db.Builds_GetBuildsAsync(null, null, "Active", null);
            }

            // Stage targets are matched to environment IDs by name, ignoring case.
            var environments = (await db.Environments_GetEnvironmentsAsync())
                .ToDictionary(e => e.Environment_Name, e => e.Environment_Id, StringComparer.OrdinalIgnoreCase);

            // Caches pipelines for this run only, so builds sharing a pipeline resolve it once.
            var pipelines = new Dictionary<RaftItemId, Pipeline>();

            foreach (var build in builds)
            {
                if (string.IsNullOrEmpty(build.Pipeline_Name))
                    continue;

                var raftId = RaftItemId.Parse(RaftItemType.Pipeline, build.Application_Id, build.Pipeline_Name);
                var pipeline = pipelines.GetValueOrDefault(raftId);

                if (pipeline == null)
                {
                    var results = PipelineCache.GetPipeline(raftId);
                    pipeline = results.Pipeline;
                    // An unresolved pipeline is skipped and not cached, so a later build with the
                    // same ID looks it up again.
                    if (pipeline == null)
                        continue;

                    pipelines[raftId] = pipeline;
                }

                // Stage names this build was already promoted to; those stages need no further
                // checks.
                var promotions = (await db.Builds_GetPromotionsAsync(build.Build_Id))
                    .Select(p => p.PipelineStage_Name)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                foreach (var stage in pipeline.Stages.Where(s => !promotions.Contains(s.Name)))
                {
                    // Automatic requirements are numbered after the manual approvals. With 2 user
                    // and 1 group approvals, three automatic requirements get 3, 4 and 5. The
                    // counter advances even when a subtask is skipped, so each requirement keeps
                    // the same number on every run.
                    var rso = stage.Gate.UserApprovals.Count + stage.Gate.GroupApprovals.Count;
                    foreach (var requirement in stage.Gate.AutomaticApprovals ?? new List<PromotionRequirement>())
                    {
                        var verificationId = new VerificationId(build, stage.Name, rso);
                        // Skipping a running subtask with an equal id prevents two checks of the
                        // same requirement for the same build and stage.
                        if (!IsSubtaskRunning(verificationId))
                        {
                            // Unknown or null environment names map to 0 and are filtered out. The
                            // sorted set also drops duplicate IDs.
                            var stageEnvironmentIds = stage.Targets
                                .Select(t => environments.GetValueOrDefault(t.EnvironmentName ?? string.Empty))
                                .Where(e => e > 0)
                                .ToSortedSet();

                            StartSubtask(verificationId, c => VerifyRequirementAsync(c, requirement, stageEnvironmentIds), "Verifying requirement...", new RequirementLogContext(verificationId));
                        }

                        rso++;
                    }
                }
            }
        }

        /// <summary>
        /// Runs as a subtask. Every exception is caught here, so a failure only affects this
        /// requirement's status and logs.
        /// </summary>
        private static async Task VerifyRequirementAsync(SubtaskContext context, PromotionRequirement requirement, ISet<int> environmentIds)
        {
            try
            {
                context.LogDebug($"Checking requirement {context.Id} ({requirement.GetDescription()})...");

                var promotionContext = new PromotionContext(
                    context.Id.ApplicationId,
                    context.Id.ReleaseNumber,
                    context.Id.BuildNumber,
                    context.Id.PipelineStageName,
                    environmentIds,
                    context.Id.ReleaseId,
                    context.Id.BuildId
                );

                context.LogDebug("Checking status for build: " + promotionContext.BuildNumber);
                // If the requirement throws, the status is stored as not met and in error, with
                // the exception message as its description.
                try
                {
                    var result = await requirement.GetStatusAsync(promotionContext);
                    context.LogDebug($"Status for requirement {context.Id} is {result}; recording to database...");

                    // Only the Met and Error states set a flag; any other state writes both as
                    // false.
                    await DB.Promotions_SetAutomaticRequirementStatusAsync(
                        context.Id.RequirementId,
                        context.Id.ApplicationId,
                        context.Id.ReleaseNumber,
                        context.Id.BuildNumber,
                        context.Id.PipelineStageName,
                        result.State == PromotionRequirementState.Met,
                        result.State == PromotionRequirementState.Error,
                        AH.CoalesceString(result.Description?.ToString(), requirement.GetDescription()?.ToString()) ?? string.Empty
                    );
                }
                catch (Exception ex)
                {
                    context.LogDebug("Unable to get the promotion status: " + ex.Message);
                    await DB.Promotions_SetAutomaticRequirementStatusAsync(
                        context.Id.RequirementId,
                        context.Id.ApplicationId,
                        context.Id.ReleaseNumber,
                        context.Id.BuildNumber,
                        context.Id.PipelineStageName,
                        false,
                        true,
                        ex.Message
                    );
                }

                context.LogDebug($"Status for requirement {context.Id} recorded.");
            }
            catch (Exception ex)
            {
                // Reached when logging or recording the status fails; the error is logged and not
                // rethrown.
                context.LogError("Unhandled exception checking requirement " + context.Id, ex);
            }
        }

        /// <summary>
        /// Attaches the subtask's log entries to the verification's application, release and build,
        /// with no requirement, provider, schedule or listener ID and no header notification.
        /// </summary>
        private sealed class RequirementLogContext(VerificationId Id) : SimpleBuildMasterContext(applicationId: Id.ApplicationId, releaseId: Id.ReleaseId, buildId: Id.BuildId), IBuildMasterLogContext
        {
            public int? RequirementId => null;
            public int? ProviderId => null;
            public int? ScheduleId => null;
            public int? EventListenerId => null;
            public bool DisplayHeaderNotification => false;
        }
    }
}
