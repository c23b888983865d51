using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Variables;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster
{
    /// <summary>
    /// Evaluates variables in a BuildMaster context: the variables given here first, then (in a running
    /// script) the script's own variables, then the configuration variables that cascade to the context.
    /// </summary>
    public class BuildMasterVariableEvaluationContext : IVariableEvaluationContext
    {
        private readonly IBuildMasterContext context;
        private readonly IReadOnlyList<BuildMasterVariable> additionalVariables;
        private readonly IExecuterContext executerContext;

        public BuildMasterVariableEvaluationContext(IBuildMasterContext context, IEnumerable<BuildMasterVariable> additionalVariables = null)
        {
            this.context = context;
            this.additionalVariables = additionalVariables?.ToList() ?? [];
        }
        /// <summary>In a running script: <paramref name="context"/> is the operation's context, which is also a BuildMaster context.</summary>
        public BuildMasterVariableEvaluationContext(IOperationExecutionContext context, IExecuterContext executerContext)
            : this((IBuildMasterContext)context)
        {
            this.executerContext = executerContext;
        }

        public virtual RuntimeValue TryGetVariableValue(RuntimeVariableName variableName)
        {
            var additional = this.additionalVariables.FirstOrDefault(v => v.Name.Equals(variableName));
            if (additional != null)
                return additional.Value;

            var scriptValue = this.executerContext?.TryGetVariableValue(variableName);
            if (scriptValue != null)
                return scriptValue;

            var variable = BuildMasterVariable.GetCascadedVariable(variableName.Name, this.context, true, null, true);
            return variable != null && variable.Name.Type == variableName.Type ? variable.Value : null;
        }

        /// <summary>No variable functions are known here: null, so the caller reports the function as unknown.</summary>
        public virtual ValueTask<RuntimeValue> TryEvaluateFunctionAsync(RuntimeVariableName functionName, IReadOnlyList<RuntimeValue> arguments) => new((RuntimeValue)null);
    }
}
