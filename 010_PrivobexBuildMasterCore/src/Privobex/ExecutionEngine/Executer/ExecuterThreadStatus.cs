using System.Collections.Generic;

namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// A snapshot of a running plan: the statement being run, how far through the plan it is, and the
/// same for each asynchronous block still running.
/// </summary>
public sealed class ExecuterThreadStatus(Statement currentStatement, int? percentComplete, OperationProgress currentStatementProgress, string asyncTitle, IReadOnlyList<ExecuterThreadStatus> backgroundThreads)
{
    public Statement CurrentStatement { get; } = currentStatement;
    public int? PercentComplete { get; } = percentComplete;
    public OperationProgress CurrentStatementProgress { get; } = currentStatementProgress;
    public string AsyncTitle { get; } = asyncTitle;
    public IReadOnlyList<ExecuterThreadStatus> BackgroundThreads { get; } = backgroundThreads;
}
