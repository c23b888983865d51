using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Privobex.ExecutionEngine.Parser.Processor;

namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// A compiled plan run from within another run, with variables handed in by the caller.
/// </summary>
public interface INestedOtterScript
{
    ScriptProcessorOutput CompiledScript { get; }
    OperationProgress GetProgress();
    void SetAdditionalVariables(IReadOnlyDictionary<RuntimeVariableName, IRuntimeVariable> variables);
    Task<ExecutionStatus> ExecuteAsync(CancellationToken cancellationToken);
}
