namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// Outcome of a statement or a whole run, in rising severity: a run ends with the worst status of
/// what it ran. Fault means a statement could not be run at all.
/// </summary>
public enum ExecutionStatus
{
    Normal,
    Warning,
    Error,
    Fault
}
