using System.Threading.Tasks;

namespace Privobex.BuildMaster.Data;

// The target executions of a stage deployment (0911_PipelineStageTargetExecutions.sql).
partial class DB
{
    partial class Context
    {
        /// <summary>The new pending execution of the stage deployment's target.</summary>
        public Task<int> Builds_CreatePipelineStageTargetExecutionAsync(int stageExecutionId, int targetIndex, string planName, string environmentName)
            => this.ScalarAsync<int>("Builds_CreatePipelineStageTargetExecution", stageExecutionId, targetIndex, planName, environmentName);
    }
}
