namespace Privobex.ExecutionEngine;

/// <summary>
/// <c>try { ... } catch { ... }</c>: when the body fails, its failure is set aside and the catch
/// block runs; a throw statement inside the catch block raises the failure again.
/// </summary>
public sealed class TryStatement : Statement
{
    public TryStatement(ScopedStatementBlock body, ScopedStatementBlock catchBlock)
    {
        this.Body = (body ?? new ScopedStatementBlock()).Adopt(this);
        this.CatchBlock = (catchBlock ?? new ScopedStatementBlock()).Adopt(this);
    }

    public ScopedStatementBlock Body { get; }
    public ScopedStatementBlock CatchBlock { get; }

    public override void Write(ScriptWriter writer)
    {
        writer.WriteLine("try");
        writer.WriteBlock(this.Body);
        writer.WriteLine("catch");
        writer.WriteBlock(this.CatchBlock);
    }
}
