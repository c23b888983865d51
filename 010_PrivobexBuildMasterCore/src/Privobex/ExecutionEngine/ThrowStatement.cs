namespace Privobex.ExecutionEngine;

/// <summary>
/// <c>throw;</c> raises again the failure caught by the enclosing catch block; outside a catch
/// block it fails like <see cref="FailStatement"/>.
/// </summary>
public sealed class ThrowStatement : Statement
{
    public override void Write(ScriptWriter writer) => writer.WriteLine("throw;");
}
