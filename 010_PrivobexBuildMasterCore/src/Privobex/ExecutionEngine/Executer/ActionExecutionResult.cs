namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// What the host reports after running an operation.
/// </summary>
public sealed class ActionExecutionResult(ExecutionStatus status)
{
    public ExecutionStatus Status { get; } = status;

    public static implicit operator ActionExecutionResult(ExecutionStatus status) => new(status);
}
