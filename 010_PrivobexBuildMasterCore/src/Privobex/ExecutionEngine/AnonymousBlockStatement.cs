namespace Privobex.ExecutionEngine;

/// <summary>
/// A general block; the comment lines written just above it are its description, and a block
/// with a description logs into a scope named after its first line.
/// </summary>
public sealed class AnonymousBlockStatement : Statement
{
    public AnonymousBlockStatement(ScopedStatementBlock body) => this.Body = (body ?? new ScopedStatementBlock()).Adopt(this);

    public ScopedStatementBlock Body { get; }
    public string Description { get; set; }

    public override void Write(ScriptWriter writer)
    {
        if (!string.IsNullOrEmpty(this.Description))
        {
            foreach (var line in this.Description.Replace("\r\n", "\n").Split('\n'))
                writer.WriteLine(("# " + line).TrimEnd());
        }

        writer.WriteBlock(this.Body);
    }
}
