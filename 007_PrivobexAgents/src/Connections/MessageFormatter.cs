/*
 * Factories choose the concrete format by protocol version. Version 1000 gets the formats whose
 * incoming side reads an agent-type byte and, for AES, chains the IV. Version 2000 gets the
 * simpler formats. Any other version throws ArgumentException.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Privobex.Agents.Connections
{
    /// <summary>
    /// Handles encryption and message type codes in the message stream.
    /// </summary>
    internal abstract class MessageFormatter : IDisposable
    {
        public abstract Stream GetOutgoingMessageStream(AgentType agentType, int messageTypeCode, Stream messageData);

        public abstract Stream GetOutgoingMessageStream(int messageTypeCode, Stream messageData);

        public abstract AgentMessageContainer GetIncomingMessage(Stream messageData);

        protected MessageFormatter()
        {
        }

        public virtual void Dispose()
        {
        }

        public static MessageFormatter CreateStandard(int protocolVersion) => protocolVersion switch
        {
            AgentProtocolVersions.Agent1 => new StandardMessageFormatter(),
            AgentProtocolVersions.Agent2 => new StandardMessageFormatter2(),
            _ => throw new ArgumentException()
        };

        /// <summary>
        /// The iv argument is used only by the version-1000 format; the version-2000 format draws a
        /// fresh IV for each message.
        /// </summary>
        public static MessageFormatter CreateAes(int protocolVersion, byte[] key, byte[] iv) => protocolVersion switch
        {
            AgentProtocolVersions.Agent1 => new AesMessageFormatter(key, iv),
            AgentProtocolVersions.Agent2 => new AesMessageFormatter2(key),
            _ => throw new ArgumentException()
        };

        /// <summary>
        /// AesManaged is tried first; if constructing it throws, AesCryptoServiceProvider is used
        /// instead.
        /// </summary>
        protected static Aes GetAesProvider()
        {
            try
            {
                return new AesManaged();
            }
            catch
            {
                return new AesCryptoServiceProvider();
            }
        }
    }
}
