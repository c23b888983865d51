/*
 * Carries one log message received from a live session to MessageAvailable handlers.
 */
using System;
using Garvatec.Analyst.Data;

namespace Garvatec.Messaging.Net
{
    public class MessageAvailableEventArgs : EventArgs
    {
        public MessageAvailableEventArgs(ILogMessage message)
        {
            Message = message;
        }

        public ILogMessage Message { get; private set; }
    }
}
