namespace Privobex.ExecutionEngine;

public enum ScriptErrorLevel
{
    Warning,
    Error
}

/// <summary>
/// Where in the script text something stands (one-based line and column).
/// </summary>
public sealed class ScriptLocation(int lineNumber, int column)
{
    public int LineNumber { get; } = lineNumber;
    public int Column { get; } = column;

    public override string ToString() => $"{this.LineNumber}:{this.Column}";
}

/// <summary>
/// An error or warning found while compiling a script.
/// </summary>
public sealed class ScriptErrorInfo(ScriptErrorLevel level, string message, ScriptLocation location)
{
    public ScriptErrorLevel Level { get; } = level;
    public string Message { get; } = message;
    public ScriptLocation Location { get; } = location;
    public int? LineNumber => this.Location?.LineNumber;

    public override string ToString() => $"[{this.Level}] Line {this.LineNumber ?? -1}: {this.Message}";
}
