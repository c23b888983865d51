/*
 * Exception for failing to start a process as another user. Message is built from the user name
 * and the reason, and both survive binary serialization under the keys "UserName" and "Reason".
 */
using System;
using System.Runtime.Serialization;

namespace Privobex.Agents
{
    [Serializable]
    public class AgentImpersonationException : Exception
    {
        /// <summary>
        /// Unlike UserName, this is a public field and can be changed after construction.
        /// </summary>
        public string? Reason;

        public AgentImpersonationException(string? userName, string? reason)
        {
            this.UserName = userName;
            this.Reason = reason;
        }
        protected AgentImpersonationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            this.UserName = info.GetString("UserName");
            this.Reason = info.GetString("Reason");
        }

        public string? UserName { get; }

        /// <summary>
        /// Ignores any base message; a null name or reason shows up as empty text.
        /// </summary>
        public override string Message => "Could not start process as " + this.UserName + ": " + this.Reason;

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("UserName", this.UserName);
            info.AddValue("Reason", this.Reason);
        }
    }
}
