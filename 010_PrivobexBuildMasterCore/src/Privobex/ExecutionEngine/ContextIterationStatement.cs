namespace Privobex.ExecutionEngine;

/// <summary>
/// <c>foreach server in @(a, b) { ... }</c>: runs the body once in each context of the vector.
/// </summary>
public sealed class ContextIterationStatement : Statement
{
    public ContextIterationStatement(string contextType, string source, ScopedStatementBlock children)
    {
        this.ContextType = contextType;
        this.Source = source;
        this.Body = (children ?? new ScopedStatementBlock()).Adopt(this);
    }

    public string ContextType { get; }
    public string Source { get; }
    public ScopedStatementBlock Body { get; }

    public override void Write(ScriptWriter writer)
    {
        writer.WriteLine("foreach " + this.ContextType + " in " + ScriptWriter.FormatValue(this.Source));
        writer.WriteBlock(this.Body);
    }
}
