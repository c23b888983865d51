using System.Collections.Generic;

namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// A run started from within another run.
/// </summary>
public interface INestedExecution
{
    OperationProgress GetProgress();
    void SetAdditionalVariables(Dictionary<RuntimeVariableName, IRuntimeVariable> variables);
}
