namespace Privobex.ExecutionEngine;

/// <summary>
/// <c>for server name { ... }</c>: runs the body in the context that the host gives for the type
/// and value.
/// </summary>
public sealed class SetContextStatement : Statement
{
    public SetContextStatement(string contextType, string contextValue, ScopedStatementBlock body)
    {
        this.ContextType = contextType;
        this.ContextValue = contextValue;
        this.Body = (body ?? new ScopedStatementBlock()).Adopt(this);
    }

    public string ContextType { get; }
    public string ContextValue { get; }
    public ScopedStatementBlock Body { get; }

    public override void Write(ScriptWriter writer)
    {
        writer.WriteLine("for " + this.ContextType + " " + ScriptWriter.FormatValue(this.ContextValue));
        writer.WriteBlock(this.Body);
    }
}
