namespace Privobex.ExecutionEngine;

/// <summary>
/// Waits for the asynchronous blocks started so far, or only those started with the token:
/// <c>await;</c> or <c>await token;</c>. A failure in one of them fails this statement.
/// </summary>
public sealed class AwaitStatement(string token = null) : Statement
{
    public string Token { get; } = string.IsNullOrEmpty(token) ? null : token;

    public override void Write(ScriptWriter writer) => writer.WriteLine(this.Token == null ? "await;" : "await " + this.Token + ";");
}
