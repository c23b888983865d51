namespace Privobex.ExecutionEngine;

/// <summary>
/// Writes a message to the log: <c>Log-Information text;</c> (or Log-Debug, Log-Warning,
/// Log-Error). A warning or error message raises the status of the run to match.
/// </summary>
public sealed class LogStatement(LogLevel level, string text) : Statement
{
    public LogLevel Level { get; } = level;
    public string Text { get; } = text ?? string.Empty;

    public override void Write(ScriptWriter writer) => writer.WriteLine("Log-" + this.Level + " " + ScriptWriter.FormatValue(this.Text) + ";");
}
