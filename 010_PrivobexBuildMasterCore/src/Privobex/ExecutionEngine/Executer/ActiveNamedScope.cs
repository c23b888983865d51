using System.Threading;

namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// A named section of a run's log. The host makes them (<see cref="IExecutionHostEnvironment.CreateLogScope"/>);
/// a scope opens with its first reference and closes with the release of its last, and holds its
/// parent open meanwhile.
/// </summary>
public abstract class ActiveNamedScope(ScopeIdentifier current, ActiveNamedScope parent)
{
    private int references;

    public ScopeIdentifier Current { get; } = current;
    public ActiveNamedScope Parent { get; } = parent;

    public abstract void Log(LogLevel level, string message);
    public virtual void BeginScope()
    {
    }
    public virtual void EndScope()
    {
    }

    public void AddReference()
    {
        if (Interlocked.Increment(ref this.references) == 1)
        {
            this.Parent?.AddReference();
            this.BeginScope();
        }
    }
    public void Release()
    {
        if (Interlocked.Decrement(ref this.references) == 0)
        {
            this.EndScope();
            this.Parent?.Release();
        }
    }
}
