namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// A variable that the host supplies from outside the plan.
/// </summary>
public interface IRuntimeVariable
{
    RuntimeVariableName Name { get; }
    RuntimeValue Value { get; }
}
