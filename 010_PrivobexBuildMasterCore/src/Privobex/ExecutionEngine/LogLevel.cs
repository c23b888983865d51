using Privobex.Diagnostics;

namespace Privobex.ExecutionEngine;

/// <summary>
/// Level of a message that a plan writes to its log; the same order as <see cref="MessageLevel"/>,
/// so a level compares as its severity.
/// </summary>
public enum LogLevel
{
    Debug,
    Information,
    Warning,
    Error
}

public static class LogLevelLogSink
{
    /// <summary>
    /// Writes a plan's log message to a diagnostics sink at the matching message level.
    /// </summary>
    public static void Log(this ILogSink sink, LogLevel level, string message) => sink.Log(level switch
    {
        LogLevel.Debug => MessageLevel.Debug,
        LogLevel.Warning => MessageLevel.Warning,
        LogLevel.Error => MessageLevel.Error,
        _ => MessageLevel.Information
    }, message);
}
