/*
 * Runs an OtterScript executer and then settles its bookkeeping. It records a final status code
 * for the execution unless the execution is already marked complete, and it releases the resource
 * pools held for the execution. For execution mode "S" it also completes the linked promotion.
 * That step runs under a static semaphore so promotion updates are serialized. It loads the
 * promotion, the pipeline and the stage, then records Completed or Failed and raises the stage
 * events. It either fires PipelineComplete or, for an auto-promote stage, schedules the next
 * stage. After commit it triggers the validator and scheduled-promotion runners.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Execution;
using Privobex.ExecutionEngine.Executer;
using Privobex.BuildMaster.Execution.ResourcePools;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter;
using Privobex.Extensibility.RaftRepositories;
using ExecutionStatus = Privobex.ExecutionEngine.Executer.ExecutionStatus;

#nullable enable

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    internal sealed class ActiveOtterScriptExecution : ActiveExecution
    {
        // note: serializes completePromotion race condition with any other promotion updates
        private static readonly SemaphoreSlim promotionDbLock = new(1, 1);

        private readonly OtterScriptExecuter executer;

        public ActiveOtterScriptExecution(OtterScriptExecuter executer, string description)
        {
            this.executer = executer;
            this.Description = description;
        }

        public override string Description { get; }

        public override void Cancel() => executer.Cancel();

        public override async Task ExecuteAsync()
        {
            // Defaults to Error so that if the executer throws, the finally block records "E" and
            // any promotion is marked Failed.
            var executionStatus = ExecutionStatus.Error;

            try
            {
                executionStatus = await executer.ExecuteAsync();
            }
            finally
            {
                using (var db = new DB.Context())
                {
                    db.BeginTransaction();

                    // The read and the completion share one transaction; an execution already in
                    // run state "C" keeps its stored status, and a missing execution (null) is
                    // still passed to complete.
                    if ((await db.Executions_GetExecutionAsync(executer.ExecutionId))?.ExecutionRunState_Code != "C")
                        await db.Executions_CompleteExecutionAsync(executer.ExecutionId, GetStatusCode(executionStatus));

                    db.CommitTransaction();
                }

                // Runs after the database update and regardless of the outcome.
                ResourcePoolManager.Instance.ReleaseAllForExecution(executer.ExecutionId);

                if (executer.ExecutionMode == "S")
                    await CompletePromotionAsync(executionStatus);
            }
        }

        public override ActiveExecutionStatus GetStatus()
        {
            var status = this.executer.GetStatus();

            return new ActiveExecutionStatus(GetOperationStatus(status), status.PercentComplete);
        }

        /// <summary>
        /// Normal maps to "S", Warning to "W", and Error or any other value to "E".
        /// </summary>
        private static string GetStatusCode(ExecutionStatus status) => status switch
        {
            ExecutionStatus.Normal => "S",
            ExecutionStatus.Warning => "W",
            _ => "E"
        };

        private async Task CompletePromotionAsync(ExecutionStatus executionStatus)
        {
            // Error and any status ordered above it give "Failed"; lower statuses such as Normal
            // give "Completed".
            var promotionStatus = executionStatus >= ExecutionStatus.Error ? "Failed" : "Completed";
            // Mode "S" requires a promotion id; Value throws if it is null.
            var promotionId = executer.PromotionId!.Value;

            // The lock is taken before the context is created, and the finally block releases it
            // on every path that reaches the try, including the early returns.
            await promotionDbLock.WaitAsync().ConfigureAwait(false);
            using var db = new DB.Context();
            try
            {
                var promotion = await db.Builds_GetPromotionAsync(promotionId).ConfigureAwait(false);

                // A promotion already Completed is left alone; a Failed one is processed again.
                if (promotion.PromotionStatus_Name == "Completed")
                    return;

                await db.Releases_GetReleaseSlimByIdAsync(promotion.Release_Id).ConfigureAwait(false);
                var app = ApplicationCache.GetApplication(promotion.Application_Id);
                var pipeline = (await Pipeline.LoadFromRaftAsync(RaftItemId.TryParse(RaftItemType.Pipeline, (ApplicationId)promotion.Application_Id, promotion.Pipeline_Name)).ConfigureAwait(false)).Pipeline;
                var stage = pipeline.TryGetStage(promotion.PipelineStage_Name);

                // An unknown stage name returns before the promotion is updated, so its status is
                // not changed here.
                if (stage == null)
                    return;

                db.BeginTransaction();
                await db.Builds_CompletePromotionAsync(promotion.Promotion_Id, promotionStatus).ConfigureAwait(false);
                // The stage's release and issue tracker listeners run here, as its OtterScript ones run at the end of the deployment.
                var build = await db.Builds_GetBuildByIdAsync(promotion.Build_Id).ConfigureAwait(false);
                await pipeline.HandleEventAsync(build, promotionStatus == "Completed" ? Pipelines.Events.PipelineEvent.StageDeploySuccess : Pipelines.Events.PipelineEvent.StageDeployFailure, db, stage.Name);
                if (promotionStatus == "Completed")
                {
                    // Completing the last stage completes the pipeline; otherwise an auto-promote
                    // stage schedules the following stage at the current UTC time.
                    if (pipeline.Stages.IndexOf(stage) == pipeline.Stages.Count - 1)
                    {
                        await pipeline.HandleEventAsync(build, Pipelines.Events.PipelineEvent.PipelineComplete, db);
                    }
                    else if (stage.AutoPromote)
                    {
                        var nextStage = pipeline.TryGetNextStage(stage);
                        await db.Promotions_SchedulePromotionAsync(
                            buildId: promotion.Build_Id,
                            stageName: nextStage?.Name,
                            timestamp: DateTime.UtcNow).ConfigureAwait(false);
                    }
                }
                // Completion, events and scheduling are committed together.
                db.CommitTransaction();

                // this is beyond scope of the db, run validations and maybe promote again
                PipelineStageValidatorRunner.Run(this.executer.BuildId);
                // These are called only after the commit succeeds.
                ScheduledPromotionRunner.Run();
            }
            catch
            {
                // Any failure rolls back the uncommitted work and rethrows, while the lock is
                // still released in the finally block.
                db?.RollbackTransaction();
                throw;
            }
            finally
            {
                promotionDbLock.Release();
            }
        }
    }
}
