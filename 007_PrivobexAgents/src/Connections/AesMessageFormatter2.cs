/*
 * Encrypts each agent message with AES under a fixed key and a fresh random IV, which is sent in
 * the clear as the first 16 bytes. Unlike AesMessageFormatter, no state carries over from one
 * message to the next, so messages can be decoded in any order. No agent-type byte is written or
 * read.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Privobex.Agents.Connections
{
    internal sealed class AesMessageFormatter2 : MessageFormatter
    {
        private readonly Aes encryption = GetAesProvider();
        private readonly Aes decryption = GetAesProvider();
        private readonly RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();

        public AesMessageFormatter2(byte[] key)
        {
            this.decryption = GetAesProvider();
            this.decryption .Key = key;

            this.encryption = GetAesProvider();
            this.encryption.Key = key;
        }
        public override AgentMessageContainer GetIncomingMessage(Stream messageData)
        {
            lock (this.decryption)
            {
                byte[] ivBytes = new byte[16];
                // The clear IV prefix is read straight from the stream before the rest is passed
                // to the decryptor.
                messageData.Read(ivBytes, 0, 16);
                this.decryption.IV = ivBytes;
                using (var transform = this.decryption.CreateDecryptor())
                using (var cs = new CryptoStream(messageData, transform, CryptoStreamMode.Read))
                {
                    var messageDataTempStream = new MemoryStream();
                    cs.CopyTo(messageDataTempStream);
                    messageDataTempStream.Position = 0;

                    int messageTypeCode = new BinaryReader(messageDataTempStream).ReadInt32();
                    // The OffsetStream is given the position just after the 4-byte type code.
                    return new AgentMessageContainer(
                        messageTypeCode,
                        new OffsetStream(messageDataTempStream, messageDataTempStream.Position)
                    );
                }
            }
        }

        /// <summary>
        /// The agent type is dropped, because this format has no field for it.
        /// </summary>
        public override Stream GetOutgoingMessageStream(AgentType agentType, int messageTypeCode, Stream messageData) => 
            this.GetOutgoingMessageStream(messageTypeCode, messageData);

        public override Stream GetOutgoingMessageStream(int messageTypeCode, Stream messageData)
        {
            lock (this.encryption)
            {
                byte[] ivBytes = new byte[16];
                random.GetBytes(ivBytes);
                
                // Setting IV before CreateEncryptor makes the encryptor use this message's random
                // bytes; the lock stops another send from changing the IV in between.
                this.encryption.IV = ivBytes;

                var output = new MemoryStream();
                // The IV is written unencrypted ahead of the ciphertext so that the receiver can
                // decrypt with it.
                output.Write(ivBytes, 0, 16);

                using (var transform = this.encryption.CreateEncryptor())
                using (var cs = new CryptoStream(new Privobex.IO.UndisposableStream(output), transform, CryptoStreamMode.Write))
                {
                    var writer = new BinaryWriter(cs);
                    writer.Write(messageTypeCode);
                    messageData.CopyTo(cs);
                }
                output.Position = 0;
                return output;
            }
        }
    }
}
