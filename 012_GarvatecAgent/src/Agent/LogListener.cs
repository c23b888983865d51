/*
 * Forwards System.Diagnostics trace output into the monitoring log. Plain Write and WriteLine
 * calls are logged as Information under the fixed category "Trace". TraceEvent calls use their
 * source as the category and map the event type to a log severity. The event id and the event
 * cache are not passed on.
 */
using System.Diagnostics;
using Garvatec.Analyst.Data;
using Garvatec.Monitor;

namespace Garvatec.Agent
{
    /// <summary>
    /// The trace listener that the configuration wizard registers in an application's config file:
    /// Trace output of the application goes into its session.
    /// </summary>
    public class LogListener : TraceListener
    {
        private const string Category = "Trace";

        /// <summary>
        /// Write does not buffer partial lines, so each call becomes its own log entry.
        /// </summary>
        public override void Write(string message)
        {
            WriteLine(message);
        }

        public override void WriteLine(string message)
        {
            Log.Write(LogMessageSeverity.Information, Category, message, null);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            Log.Write(ToSeverity(eventType), source, message, null);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            // Formatting runs only when there are arguments. A message that contains braces but
            // has no args is logged as it is, without going through string.Format.
            Log.Write(ToSeverity(eventType), source, args == null || args.Length == 0 ? format : string.Format(format, args), null);
        }

        private static LogMessageSeverity ToSeverity(TraceEventType eventType)
        {
            switch (eventType)
            {
                case TraceEventType.Critical: return LogMessageSeverity.Critical;
                case TraceEventType.Error: return LogMessageSeverity.Error;
                case TraceEventType.Warning: return LogMessageSeverity.Warning;
                case TraceEventType.Information: return LogMessageSeverity.Information;
                // Verbose and the activity types (Start, Stop, Suspend, Resume, Transfer) all fall
                // through to Verbose.
                default: return LogMessageSeverity.Verbose;
            }
        }
    }
}
