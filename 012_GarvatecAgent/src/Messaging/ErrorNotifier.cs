using System;
using Garvatec.Analyst.Data;
using Garvatec.Monitor;

namespace Garvatec.Messaging
{
    /// <summary>
    /// Records an exception that was caught and survived (closing sockets and the like).
    /// </summary>
    public static class ErrorNotifier
    {
        public static void Notify(object source, Exception exception)
        {
            if (Log.SilentMode)
                return;

            Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, exception, "Garvatec.Messaging",
                "Error ignored while cleaning up", "{0}\r\nException: {1}", source, exception.Message);
        }
    }
}
