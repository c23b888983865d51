/*
 * Carries a log message both as event data and as an IMessage, so the same object can be raised by
 * an event and passed to a sink or to Logger. All values are fixed in the constructor.
 */
using System;

namespace Privobex.Diagnostics
{
    /// <summary>
    /// A logged message, raised by loggers through their MessageLogged event.
    /// </summary>
    public sealed class LogMessageEventArgs : EventArgs, IMessage
    {
        public LogMessageEventArgs(MessageLevel level, string message, string category = null, string details = null, Exception exception = null)
        {
            this.Level = level;
            this.Message = message;
            this.Category = category;
            this.Details = details;
            this.Exception = exception;
        }

        public MessageLevel Level { get; }
        public string Message { get; }
        public string Category { get; }
        public string Details { get; }
        public Exception Exception { get; }
    }
}
