namespace Privobex.ExecutionEngine;

/// <summary>
/// <c>foreach $item in @list { ... }</c>: runs the body once per item of the vector, with the
/// item in the iteration variable.
/// </summary>
public sealed class IterationBlockStatement : Statement
{
    public IterationBlockStatement(RuntimeVariableName iteratorVariable, string source, ScopedStatementBlock body)
    {
        this.IteratorVariable = iteratorVariable;
        this.Source = source;
        this.Body = (body ?? new ScopedStatementBlock()).Adopt(this);
    }

    public RuntimeVariableName IteratorVariable { get; }
    public string Source { get; }
    public ScopedStatementBlock Body { get; }

    public override void Write(ScriptWriter writer)
    {
        writer.WriteLine("foreach " + this.IteratorVariable + " in " + ScriptWriter.FormatValue(this.Source));
        writer.WriteBlock(this.Body);
    }
}
