/*
 * Holds lookup data for starting an execution and resolves variables during execution. Resolution
 * checks an optional extra dictionary first and then falls back to the BuildMaster context, so
 * extra entries hide same-named variables from that context.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Variables;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    internal sealed class ExecuterStartData
    {
        public Dictionary<string, ServerRoleInfo> ServerRoles { get; init; } = [];
        /// <summary>
        /// Defaults to an empty lookup keyed by server id, so indexing any id yields an empty
        /// sequence rather than failing.
        /// </summary>
        public ILookup<int, EnvironmentServers_Extended> ServerEnvironments { get; init; } = Enumerable.Empty<EnvironmentServers_Extended>().ToLookup(s => s.Server_Id);
        public Dictionary<int, string> EnvironmentNames { get; init; } = [];
        public List<BuildMasterVariable> DeploymentVariables { get; init; } = [];
    }

    internal sealed class ExecutionVariableEvaluationContext(BuildMasterExecutionContext executionContext, IReadOnlyDictionary<string, RuntimeValue>? additionalVariables = null) : BuildMasterVariableEvaluationContext(executionContext, executionContext.ExecuterContext)
    {
        private readonly IReadOnlyDictionary<string, RuntimeValue>? additionalVariables = additionalVariables;

        public override RuntimeValue? TryGetVariableValue(RuntimeVariableName variableName)
        {
            // Only variableName.Name is matched, so an extra entry "x" wins over any "x" the base
            // context holds.
            if (this.additionalVariables != null && this.additionalVariables.TryGetValue(variableName.Name, out var value))
                return value;

            return base.TryGetVariableValue(variableName);
        }
    }
}
