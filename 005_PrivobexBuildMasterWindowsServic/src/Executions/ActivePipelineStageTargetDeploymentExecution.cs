/*
 * Runs one deployment plan execution for a pipeline stage target and records its outcome.
 * CreateAsync builds a DeploymentPlanExecuter from the execution row and plan. ExecuteAsync awaits
 * it and, in a finally block, writes the result code in its own transaction unless the execution
 * is already marked "C". It then calls the resource pool and priority managers with the execution
 * id. Cancel and GetStatus delegate to the executer.
 */
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Execution.PriorityManager;
using Privobex.BuildMaster.Execution.ResourcePools;
using Privobex.ExecutionEngine;
using Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter;
using Privobex.ExecutionEngine.Executer;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    internal class ActivePipelineStageTargetDeploymentExecution : ActiveExecution
    {
        private readonly DeploymentPlanExecuter executer;
        private ActivePipelineStageTargetDeploymentExecution(DeploymentPlanExecuter executer)
        {
            this.executer = executer;
            // A null plan name shows as "Importer" and a null environment as "No Env", for example
            // "Executing App → Test::Importer(No Env) deployment".
            this.Description = "Executing " + this.executer.ApplicationName + " → " + this.executer.PipelineStageName + "::" + (this.executer.Execution.Plan_Name ?? "Importer") + "(" + (this.executer.EnvironmentName ?? "No Env") + ") deployment";
        }

        public static async Task<ActivePipelineStageTargetDeploymentExecution> CreateAsync(PipelineStageTargetExecutions_Extended  exec, ScopedStatementBlock plan)
        {
            return new ActivePipelineStageTargetDeploymentExecution(
                await DeploymentPlanExecuter.CreateAsync(exec, plan)
            );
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
            // Error is the default, so an executer that throws still records "E".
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
                    // Null from the lookup is not "C", so a missing execution row still gets the
                    // complete call.
                    if ((await db.Executions_GetExecutionAsync(this.executer.ExecutionId))?.ExecutionRunState_Code != "C")
                        await db.Executions_CompleteExecutionAsync(this.executer.ExecutionId, GetStatusCode(status));
                    db.CommitTransaction();
                }

                ResourcePoolManager.Instance.ReleaseAllForExecution(this.executer.Execution.Execution_Id);
                ExecutionPriorityManager.Instance.ExecutionFinished(this.executer.Execution.Execution_Id);
            }
        }

        private static string GetStatusCode(ExecutionStatus status)
        {
            // Only Normal and Warning have their own codes, "S" and "W"; every other status
            // records "E".
            return status switch
            {
                ExecutionStatus.Normal => "S",
                ExecutionStatus.Warning => "W",
                _ => "E"
            };
        }
    }
}
