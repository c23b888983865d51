/*
 * Marks a command class with the integer message code the dispatcher uses to find and create it. A
 * class can carry it only once, and subclasses don't inherit it.
 */
using System;

namespace Privobex.Agents
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    internal sealed class AgentCommandAttribute : Attribute
    {
        public AgentCommandAttribute(int messageTypeCode)
        {
            this.MessageTypeCode = messageTypeCode;
        }

        public int MessageTypeCode { get; }
    }
}
