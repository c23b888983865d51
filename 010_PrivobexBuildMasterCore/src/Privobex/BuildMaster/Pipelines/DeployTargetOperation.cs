using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>
    /// Deploys one target of the stage that a stage deployment runs: the target's plan runs as an execution of
    /// its own (found again by <see cref="Index"/>), which the execution dispatcher starts; the stage waits for
    /// it and takes its outcome.
    /// </summary>
    [ScriptAlias("Deploy-Target")]
    [ScriptNamespace("BuildMaster")]
    [DisplayName("Deploy Target")]
    public sealed class DeployTargetOperation : Operation, IExecutingOperation
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

        /// <summary>The target's position among the stage's targets.</summary>
        public int Index { get; set; }
        public string Plan { get; set; }
        public string Environment { get; set; }

        public async Task ExecuteAsync(IOperationExecutionContext context)
        {
            var buildMasterContext = (IBuildMasterContext)context;
            var stageExecutionId = buildMasterContext.ExecutionId
                ?? throw new ExecutionFailureException("Deploy-Target runs only in a pipeline stage deployment.");

            var executionId = await new DB.Context().Builds_CreatePipelineStageTargetExecutionAsync(stageExecutionId, this.Index, this.Plan, this.Environment).ConfigureAwait(false);
            this.LogInformation($"Deploying target #{this.Index + 1} ({this.Plan}{(string.IsNullOrEmpty(this.Environment) ? string.Empty : " to " + this.Environment)}) as execution {executionId}...");

            var execution = await DB.Executions_GetExecutionAsync(executionId).ConfigureAwait(false);
            while (execution.ExecutionRunState_Code != "C")
            {
                await Task.Delay(PollInterval, buildMasterContext.CancellationToken).ConfigureAwait(false);
                execution = await DB.Executions_GetExecutionAsync(executionId).ConfigureAwait(false);
            }

            if (execution.ExecutionStatus_Code == "S")
                this.LogInformation($"Target #{this.Index + 1} deployed.");
            else if (execution.ExecutionStatus_Code == "W")
                this.LogWarning($"Target #{this.Index + 1} deployed with warnings.");
            else
                this.LogError($"Target #{this.Index + 1} failed (execution {executionId}).");
        }

        public ExecutingOperationProgress GetProgress() => null;
    }
}
