using System;
using System.Threading;

namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// Where a statement runs: the host's context object (server, directory, ...), the log scope,
/// the variables in scope and the cancellation of the run.
/// </summary>
public interface IExecuterContext
{
    object ExternalContext { get; }
    ActiveNamedScope LogScope { get; }
    CancellationToken CancellationToken { get; }

    /// <summary>
    /// Looks a variable up through the enclosing blocks, then among the host's variables already
    /// read by this run in the same context; null when neither has it.
    /// </summary>
    RuntimeValue TryGetVariableValue(RuntimeVariableName variableName);
    /// <summary>
    /// Sets a variable in the nearest block that has it, or else in the current block.
    /// </summary>
    void SetVariableValue(RuntimeVariableName variableName, RuntimeValue value);
    /// <summary>
    /// The running statement reports its progress through this delegate until it ends.
    /// </summary>
    void SetReportProgressDelegate(Func<OperationProgress> getProgress);
}
