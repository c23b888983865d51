using System.Collections.Generic;
using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Variables;

/// <summary>
/// Resolves the variables and variable functions that a <see cref="ProcessedString"/> names.
/// Both return null when the name is unknown.
/// </summary>
public interface IVariableEvaluationContext
{
    RuntimeValue TryGetVariableValue(RuntimeVariableName variableName);
    ValueTask<RuntimeValue> TryEvaluateFunctionAsync(RuntimeVariableName functionName, IReadOnlyList<RuntimeValue> arguments);
}
