/*
 * Exception that stands in for one thrown on the other end of a messenger connection, built from
 * that exception's type name and message text.
 */
using System;

namespace Privobex.ServiceMessaging
{
    public sealed class RemoteMessageException : Exception
    {
        private const string DefaultMessage = "An error occurred executing a messenger command.";

        public RemoteMessageException() : base(DefaultMessage)
        {
        }
        public RemoteMessageException(string exceptionType, string exceptionMessage) : base(GetMessage(exceptionType, exceptionMessage))
        {
        }

        /// <summary>
        /// Combines whichever parts are present. For example, ("System.IO.IOException", "Disk
        /// full") gives "System.IO.IOException: Disk full". A type alone gives the sentence naming
        /// it, a message alone is used as is, and neither gives the default.
        /// </summary>
        private static string GetMessage(string type, string message)
        {
            if (!string.IsNullOrWhiteSpace(type))
            {
                if (!string.IsNullOrWhiteSpace(message))
                    return type + ": " + message;
                else
                    return "Exception of type " + type + " was raised processing a remote message.";
            }
            else if (!string.IsNullOrWhiteSpace(message))
            {
                return message;
            }

            return DefaultMessage;
        }
    }
}
