/*
 * Exception for connection and protocol failures that carries an AgentConnectionError reason. When
 * the message is null or empty, Message falls back to a fixed text for the reason, and ToString
 * builds its own text so that fallback shows up. The reason survives binary serialization through
 * GetObjectData and the serialization constructor, stored as an int under "Reason". The dispatcher
 * also sends the reason as an int when it serializes the exception into a reply.
 */
using System;
using System.Runtime.Serialization;

namespace Privobex.Agents
{
    [Serializable]
    public class AgentConnectionException : Exception
    {

        /// <summary>
        /// With no reason given, Reason keeps the enum's default value.
        /// </summary>
        public AgentConnectionException()
        {
        }
        public AgentConnectionException(AgentConnectionError reason)
            : base(GetDefaultMessage(reason))
        {
            this.Reason = reason;
        }
        public AgentConnectionException(string message)
            : base(message)
        {
        }
        public AgentConnectionException(AgentConnectionError reason, string message)
            : base(message)
        {
            this.Reason = reason;
        }
        public AgentConnectionException(string message, Exception inner)
            : base(message, inner)
        {
        }
        public AgentConnectionException(AgentConnectionError reason, Exception inner)
            : base(GetDefaultMessage(reason), inner)
        {
            this.Reason = reason;
        }
        public AgentConnectionException(AgentConnectionError reason, string message, Exception inner)
            : base(message, inner)
        {
            this.Reason = reason;
        }
        protected AgentConnectionException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Reads the value stored by GetObjectData, so both must use the same key and the int
            // form.
            this.Reason = (AgentConnectionError)info.GetInt32("Reason");
        }

        public AgentConnectionError Reason { get; }

        /// <summary>
        /// A null or empty base message is replaced by the reason's text. For example, an empty
        /// message with reason ConnectionDropped reads "The connection was dropped."
        /// </summary>
        public override string Message
        {
            get
            {
                var message = base.Message;
                if (string.IsNullOrEmpty(message))
                    return GetDefaultMessage(this.Reason);

                return message;
            }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Reason", (int)this.Reason);
        }


        /// <summary>
        /// When the base message is empty, the text is built by hand from this type's full name,
        /// the fallback message and the stack trace, with no inner exception text.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(base.Message))
                return base.ToString();
            else
                return typeof(AgentConnectionException).FullName + ": " + this.Message + Environment.NewLine + this.StackTrace;
        }

        /// <summary>
        /// Any reason not listed here, including values outside the enum, gets the generic text.
        /// </summary>
        private static string GetDefaultMessage(AgentConnectionError error) => error switch
        {
            AgentConnectionError.BadHandshake => "The handshake was incorrect.",
            AgentConnectionError.BadCertificate => "The SSL certificate is invalid.",
            AgentConnectionError.BadEncryptionKey => "The encryption key is invalid.",
            AgentConnectionError.ConnectionRefused => "The connection was refused.",
            AgentConnectionError.DestinationUnreachable => "The server did not respond in a timely fashion.",
            AgentConnectionError.ConnectionDropped => "The connection was dropped.",
            AgentConnectionError.UnknownCommand => "A command code was received that is not recognized.",
            AgentConnectionError.SerializationError => "A command or command response was not serialized or deserialized correctly.",
            AgentConnectionError.WrongServerType => "The server is not an agent of the expected kind.",
            AgentConnectionError.CouldNotConnect => "Could not connect to the agent.",
            AgentConnectionError.CredentialMismatch => "The agent refused the user name or password.",
            AgentConnectionError.FeatureDisabled => "The feature is disabled on the agent.",
            AgentConnectionError.AgentUpdateFailed => "The agent could not be updated.",
            _ => "An unknown error occurred."
        };
    }
}
