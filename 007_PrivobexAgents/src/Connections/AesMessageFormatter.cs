/*
 * Encrypts and decrypts agent messages with AES, starting from a key and IV given at construction
 * and then chaining the IV from message to message. Each outgoing message begins with 16 random
 * bytes inside the ciphertext. After the message is written, those bytes become the IV for the
 * next message, and the receiver does the same with the first 16 bytes it decrypts. Sender and
 * receiver therefore stay in step only if every message is processed in order. Separate locks
 * guard the two directions.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Privobex.Agents.Connections
{
    internal sealed class AesMessageFormatter : MessageFormatter
    {
        private readonly Aes encryption;
        private readonly Aes decryption;
        private readonly RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();

        public AesMessageFormatter(byte[] key, byte[] iv)
        {
            this.decryption = GetAesProvider();
            this.decryption.Key = key;
            this.decryption.IV = iv;

            this.encryption = GetAesProvider();
            this.encryption.Key = key;
            this.encryption.IV = iv;
        }

        public override Stream GetOutgoingMessageStream(AgentType agentType, int messageTypeCode, Stream messageData)
        {
            // The lock stops concurrent sends from using or replacing the shared IV in the middle
            // of a message.
            lock (this.encryption)
            {
                byte[] ivBytes = new byte[16];
                random.GetBytes(ivBytes);
                

                try
                {
                    var output = new MemoryStream();
                    using (var transform = this.encryption.CreateEncryptor())
                    using (var cs = new CryptoStream(new Privobex.IO.UndisposableStream(output), transform, CryptoStreamMode.Write))
                    {
                        // The random block is encrypted first, so it is never sent in the clear;
                        // the receiver learns it only by decrypting.
                        cs.Write(ivBytes, 0, ivBytes.Length);
                        var writer = new BinaryWriter(cs);
                        writer.Write(messageTypeCode);
                        // This overload adds an agent-type byte after the type code. The
                        // two-argument overload omits that byte, while GetIncomingMessage always
                        // reads one.
                        cs.WriteByte((byte)agentType);
                        messageData.CopyTo(cs);
                    }
                    // Leaving the using block flushes the final padded block into output before
                    // output is rewound and returned.
                    output.Position = 0;
                    return output;
                }
                finally
                {
                    // This runs even if encryption throws, so the next message always uses this
                    // message's random bytes as its IV.
                    this.encryption.IV = ivBytes;
                }
            }
        }
        public override Stream GetOutgoingMessageStream(int messageTypeCode, Stream messageData)
        {
            lock (this.encryption)
            {
                byte[] ivBytes = new byte[16];
                random.GetBytes(ivBytes);

                try
                {
                    var output = new MemoryStream();
                    using (var transform = this.encryption.CreateEncryptor())
                    using (var cs = new CryptoStream(new Privobex.IO.UndisposableStream(output), transform, CryptoStreamMode.Write))
                    {
                        cs.Write(ivBytes, 0, ivBytes.Length);
                        var writer = new BinaryWriter(cs);
                        writer.Write(messageTypeCode);
                        messageData.CopyTo(cs);
                    }
                    output.Position = 0;
                    return output;
                }
                finally
                {
                    this.encryption.IV = ivBytes;
                }
            }
        }
        public override AgentMessageContainer GetIncomingMessage(Stream messageData)
        {
            lock (this.decryption)
            {
                byte[] ivBytes = new byte[16];
                try
                {
                    using (var transform = this.decryption.CreateDecryptor())
                    using (var cs = new CryptoStream(messageData, transform, CryptoStreamMode.Read))
                    {
                        // The first 16 decrypted bytes are the sender's random prefix, and they
                        // become the IV for the next incoming message.
                        cs.Read(ivBytes, 0, ivBytes.Length);
                        var messageDataTempStream = new MemoryStream();
                        cs.CopyTo(messageDataTempStream);
                        messageDataTempStream.Position = 0;

                        int messageTypeCode = new BinaryReader(messageDataTempStream).ReadInt32();
                        // One agent-type byte follows the type code, and the OffsetStream is given
                        // the position just past it, where the body starts.
                        var agentType = (AgentType)messageDataTempStream.ReadByte();
                        return new AgentMessageContainer(
                            messageTypeCode,
                            new OffsetStream(messageDataTempStream, messageDataTempStream.Position))
                        {
                            AgentType = agentType
                        };
                    }
                }
                finally
                {
                    this.decryption.IV = ivBytes;
                }
            }
        }

        public override void Dispose()
        {
            this.decryption.Dispose();
            this.encryption.Dispose();
            this.random.Dispose();
        }
    }
}
