/*
 * Extension methods that build a LogMessageEventArgs with no category and hand it to an ILogSink.
 */
using System;

namespace Privobex.Diagnostics
{
    public static class LogSink
    {
        /// <summary>
        /// All the level-named helpers here route through this method. The null-conditional call
        /// therefore makes each of them do nothing when the sink is null, instead of throwing.
        /// </summary>
        public static void Log(this ILogSink sink, MessageLevel level, string message, string details = null, Exception exception = null) => sink?.Log(new LogMessageEventArgs(level, message, null, details, exception));
        public static void LogDebug(this ILogSink sink, string message) => sink.Log(MessageLevel.Debug, message);
        public static void LogInformation(this ILogSink sink, string message) => sink.Log(MessageLevel.Information, message);
        public static void LogWarning(this ILogSink sink, string message) => sink.Log(MessageLevel.Warning, message);
        /// <summary>
        /// Logs an error; the exception, when given, goes into the details.
        /// </summary>
        public static void LogError(this ILogSink sink, string message, Exception exception = null) => sink.Log(MessageLevel.Error, message, exception?.ToString(), exception);
    }
}
