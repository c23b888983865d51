/*
 * Wraps an event listener run as an active execution. CreateAsync builds the EventListenerExecuter
 * from the execution id and event occurrence id. ExecuteAsync runs it and then, in a finally
 * block, passes the execution id to the resource pool manager and the priority manager whether the
 * run returns or throws.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Execution.PriorityManager;
using Privobex.BuildMaster.Execution.ResourcePools;
using Privobex.ExecutionEngine;
using Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    internal sealed class ActiveEventListenerExecution : ActiveExecution
    {
        private readonly EventListenerExecuter executer;
        private ActiveEventListenerExecution(EventListenerExecuter executer)
        {
            this.executer = executer;
            this.Description = "Executing event listener...";
        }

        public override string Description { get; }

        public static async Task<ActiveEventListenerExecution> CreateAsync(EventListenerExecutions_Extended exec, ScopedStatementBlock block)
        {
            return new ActiveEventListenerExecution(
                await EventListenerExecuter.CreateAsync(exec.Execution_Id, exec.EventOccurrence_Id.Value, block)
            );
        }

        public override void Cancel() => this.executer.Cancel();

        public override async Task ExecuteAsync()
        {
            try
            {
                await this.executer.ExecuteAsync();
            }
            finally
            {
                // These calls use the executer's ExecutionId, which is the same id CreateAsync
                // passed in from exec.Execution_Id.
                ResourcePoolManager.Instance.ReleaseAllForExecution(this.executer.ExecutionId);
                ExecutionPriorityManager.Instance.ExecutionFinished(this.executer.ExecutionId);
            }
        }

        public override ActiveExecutionStatus GetStatus()
        {
            var status = this.executer.GetStatus();
            // The executer's status goes through the base GetOperationStatus, while its percent
            // complete passes through unchanged.
            return new ActiveExecutionStatus(GetOperationStatus(status), status.PercentComplete);
        }
    }
}
