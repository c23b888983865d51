namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// Progress that a running statement reports: a percentage when known, and a short message.
/// </summary>
public sealed class OperationProgress(int? percentComplete, string message)
{
    public int? PercentComplete { get; } = percentComplete;
    public string Message { get; } = message;
}
