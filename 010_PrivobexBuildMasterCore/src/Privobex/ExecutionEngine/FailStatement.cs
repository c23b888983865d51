namespace Privobex.ExecutionEngine;

/// <summary>
/// <c>fail;</c> fails the block it stands in.
/// </summary>
public sealed class FailStatement : Statement
{
    public override void Write(ScriptWriter writer) => writer.WriteLine("fail;");
}
