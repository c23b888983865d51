/*
 * Runs one pipeline stage deployment and then closes out its promotion. ExecuteAsync awaits the
 * stage executer and, in a finally block, records the result code unless the execution is already
 * marked "C". It then calls the resource pool and priority managers and finally
 * CompletePromotionAsync. That method runs one call at a time. It marks the promotion Completed or
 * Failed in a transaction. On success it either applies the last stage's post-deployment options
 * or schedules an automatic promotion to the next stage.
 */
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Execution.PriorityManager;
using Privobex.BuildMaster.Execution.ResourcePools;
using Privobex.ExecutionEngine;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.RaftRepositories;
using static Privobex.PrivobexLib;
using System;
using System.Data.SqlTypes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    internal sealed class ActivePipelineStageDeploymentExecution : ActiveExecution
    {
        private readonly PipelineStageExecuter executer;

        public ActivePipelineStageDeploymentExecution(PipelineStageExecuter executer)
        {
            this.executer = executer;
            this.Description = "Executing " + this.executer.ApplicationName + " → " + this.executer.PipelineStageName;
        }

        public override string Description { get; }

        public override ActiveExecutionStatus GetStatus()
        {
            var status = this.executer.GetStatus();
            return new ActiveExecutionStatus(GetOperationStatus(status), status.PercentComplete);
        }

        public override void Cancel() => this.executer.Cancel();

        public override async Task ExecuteAsync()
        {
            // Defaults to Error, so if the executer throws, the finally block records "E" and the
            // promotion is marked Failed.
            ExecutionStatus status = ExecutionStatus.Error;
            try
            {
                status = await this.executer.ExecuteAsync();
            }
            finally
            {
                using (var db = new Context())
                {
                    db.BeginTransaction();
                    // Completion is skipped when the run state is "C". A missing execution gives
                    // null, which differs from "C", so completion is still called.
                    if ((await db.Executions_GetExecutionAsync(this.executer.ExecutionId))?.ExecutionRunState_Code != "C")
                        await db.Executions_CompleteExecutionAsync(this.executer.ExecutionId, GetStatusCode(status));
                    db.CommitTransaction();
                }

                ResourcePoolManager.Instance.ReleaseAllForExecution(this.executer.Execution.Execution_Id);
                ExecutionPriorityManager.Instance.ExecutionFinished(this.executer.Execution.Execution_Id);

                // Runs after the resource calls. An exception thrown here propagates from
                // ExecuteAsync and replaces any exception the executer threw.
                await this.CompletePromotionAsync(status);
            }
        }

        private static string GetStatusCode(ExecutionStatus status)
        {
            // Normal maps to "S", Warning to "W", and every other status, Error included, to "E".
            return status switch
            {
                ExecutionStatus.Normal => "S",
                ExecutionStatus.Warning => "W",
                _ => "E"
            };
        }

        /// <summary>
        /// Static with a count of 1, so promotion completion runs one call at a time across all
        /// instances in the process.
        /// </summary>
        private static readonly SemaphoreSlim dbLock = new(1, 1);
        private async Task CompletePromotionAsync(ExecutionStatus executionStatus)
        {
            // A status ordered at or above Error gives Failed; lower statuses give Completed.
            var promotionStatus = executionStatus >= ExecutionStatus.Error ? "Failed" : "Completed";
            // Throws if the executer has no promotion id. This happens before the semaphore is
            // taken, so nothing needs releasing.
            var promotionId = this.executer.PromotionId.Value;

            await dbLock.WaitAsync().ConfigureAwait(false);
            // This using declaration lasts to the end of the method, so the context is disposed
            // after the finally block has released the semaphore.
            using var db = new Context();
            try
            {
                try
                {
                    var promotion = await db.Builds_GetPromotionAsync(promotionId).ConfigureAwait(false);

                    // An already Completed promotion is left untouched and no transaction is
                    // started; a Failed one is processed again.
                    if (promotion.PromotionStatus_Name == "Completed")
                        return;

                    var release = await db.Releases_GetReleaseSlimByIdAsync(promotion.Release_Id).ConfigureAwait(false);
                    var application = ApplicationCache.GetApplication(promotion.Application_Id!.Value);

                    var raftId = RaftItemId.TryParse(RaftItemType.Pipeline, promotion.Application_Id, promotion.Pipeline_Name);

                    var pipelineResult = await Pipeline.LoadFromRaftAsync(raftId).ConfigureAwait(false);
                    var pipeline = pipelineResult.Pipeline;

                    var stage = pipeline.TryGetStage(promotion.PipelineStage_Name);
                    // If the promotion's stage is not in the loaded pipeline, the method returns
                    // without changing the promotion's status.
                    if (stage == null)
                        return;

                    db.BeginTransaction();

                    await db.Builds_CompletePromotionAsync(promotion.Promotion_Id, promotionStatus).ConfigureAwait(false);

                    if (promotionStatus == "Completed")
                    {
                        // The last stage is found by position: with stages Build, Test and Prod
                        // (count 3), only Prod at index 2 qualifies. A last-stage promotion with
                        // no release skips this branch and also fails the auto-promote test below,
                        // so only its status is written.
                        if (promotion.Release_Id != null && pipeline.Stages.IndexOf(stage) == pipeline.Stages.Count - 1)
                        {
                            //  this is the last stage; honor the pipeline's post-deployment settings
                            if (pipeline.PostDeploymentOptions.DeployRelease)
                            {
                                await db.Builds_DeployBuildAsync(promotion.Build_Id).ConfigureAwait(false);
                            }

                            if (release != null && pipeline.PostDeploymentOptions.CancelReleases)
                            {
                                // Selects the application's active releases with a lower sequence.
                                // If this release has sequence 5, active releases 3 and 4 are
                                // cancelled and 6 is kept.
                                var toCancel = (from r in await db.Releases_GetReleasesSlimAsync(promotion.Application_Id, "Active").ConfigureAwait(false)
                                                where r.Release_Sequence < release.Release_Sequence
                                                select r)
                                                .ToList();

                                foreach (var r in toCancel)
                                {
                                    await db.Releases_CancelReleaseAsync(r.Application_Id, r.Release_Number).ConfigureAwait(false);
                                }
                            }

                            if (release != null && pipeline.PostDeploymentOptions.CreateRelease)
                            {
                                // The next number follows the application's release number scheme.
                                // If a release already has that number, no new release is created.
                                var releaseNumber = API.Releases.GetNextReleaseNumber(promotion.Release_Number, application.ReleaseNumber_Scheme_Name);
                                var existingRelease = await db.Releases_GetReleaseSlimAsync(promotion.Application_Id, releaseNumber).ConfigureAwait(false);
                                if (existingRelease == null)
                                {
                                    if (release.ReleaseTemplate_Name != null)
                                    {
                                        // Release variable values are decoded from UTF-8 bytes.
                                        // ToDictionary throws if two variables share a name.
                                        var releaseVariables = (await db.Variables_GetReleaseVariablesAsync(release.Release_Id)).ToDictionary(v => v.Variable_Name, v => UTF8Encoding.GetString(v.Variable_Value));

                                        API.Releases.CreateReleaseFromTemplate(promotion.Application_Id.Value, release.ReleaseTemplate_Name, releaseNumber, null, null, releaseVariables, db, null);
                                    }
                                    else
                                    {
                                        var deployables = (await db.Releases_GetReleaseDeployablesAsync(promotion.Application_Id, promotion.Release_Id).ConfigureAwait(false)).Select(d => new API.Releases.ReleaseDeployable(d.Deployable_Id, d.Referenced_Application_Id, d.Referenced_Release_Number));
                                        API.Releases.CreateRelease(promotion.Application_Id.Value, promotion.Pipeline_Name, releaseNumber, null, null, deployables, null, null, db);
                                    }
                                }
                            }
                        }
                        else if (stage.AutoPromote && pipeline.Stages.IndexOf(stage) != pipeline.Stages.Count - 1)
                        {
                            // This branch only runs for a stage that is not last. If
                            // TryGetNextStage returns nothing, the null-conditional passes null
                            // on. The promotion is scheduled for the current UTC time.
                            var nextStageName = pipeline.TryGetNextStage(stage)?.Name;
                            await db.Promotions_SchedulePromotionAsync(promotion.Build_Id, nextStageName, DateTime.UtcNow).ConfigureAwait(false);
                        }
                    }

                    db.CommitTransaction();

                    PipelineStageValidatorRunner.Run(this.executer.BuildId);
                    ScheduledPromotionRunner.Run();
                }
                catch
                {
                    // Any failure rolls back and rethrows, and the outer finally still releases
                    // the semaphore.
                    db?.RollbackTransaction();
                    throw;
                }
            }
            finally
            {
                dbLock.Release();
            }
        }
    }
}
