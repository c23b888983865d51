/*
 * Carries the outcome of a connection test: IsValid tells whether the server answered, and Message
 * gives the reason when it did not.
 */
using System;

namespace Garvatec.Messaging
{
    public class HubConnectionCanConnectEventArgs : EventArgs
    {
        public HubConnectionCanConnectEventArgs(bool isValid, string message)
        {
            IsValid = isValid;
            Message = message;
        }

        public bool IsValid { get; private set; }

        /// <summary>Why the server could not be reached.</summary>
        public string Message { get; private set; }
    }
}
