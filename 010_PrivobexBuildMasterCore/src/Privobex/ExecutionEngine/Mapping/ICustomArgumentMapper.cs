namespace Privobex.ExecutionEngine.Mapping;

/// <summary>
/// Marks an operation that takes its arguments from the statement itself rather than through
/// properties, so the reference shows a generic argument form for it.
/// </summary>
public interface ICustomArgumentMapper
{
}
