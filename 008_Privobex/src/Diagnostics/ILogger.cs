/*
 * Defines a logger that takes a level and text and raises MessageLogged, plus extension methods
 * that fix the level for each of the four MessageLevel values. The extensions only forward to Log,
 * so what happens to a message depends on the implementation.
 */
using System;

namespace Privobex.Diagnostics
{
    /// <summary>
    /// A logger that raises each message it is given through <see cref="MessageLogged"/>.
    /// </summary>
    public interface ILogger
    {
        event EventHandler<LogMessageEventArgs> MessageLogged;
        void Log(MessageLevel logLevel, string message);
    }

    public static class LoggerExtensions
    {
        public static void LogDebug(this ILogger logger, string message) => logger.Log(MessageLevel.Debug, message);
        public static void LogInformation(this ILogger logger, string message) => logger.Log(MessageLevel.Information, message);
        public static void LogWarning(this ILogger logger, string message) => logger.Log(MessageLevel.Warning, message);
        public static void LogError(this ILogger logger, string message) => logger.Log(MessageLevel.Error, message);
    }
}
