namespace Privobex.ExecutionEngine;

/// <summary>
/// One statement of a plan.
/// </summary>
public abstract class Statement
{
    public abstract void Write(ScriptWriter writer);
}
