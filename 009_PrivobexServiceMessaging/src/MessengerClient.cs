/*
 * Sends and receives framed messages, each a Guid id plus a byte payload, over one
 * MessengerChannel. Without a key, a frame is a 4-byte payload length, the 16-byte id and the
 * payload. With a key, it is a 4-byte ciphertext length, a 16-byte random IV and the AES-256
 * ciphertext of id then payload. ReadIncomingMessagesAsync reads frames in a loop and raises
 * DataReceived for each one; any failure or end of stream ends the loop with one Disconnected
 * event.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.ServiceMessaging
{
    internal sealed class MessengerClient : IDisposable
    {
        private readonly MessengerChannel channel;
        /// <summary>
        /// Null selects the unencrypted framing; otherwise these bytes are the AES key for every
        /// frame in both directions.
        /// </summary>
        private readonly byte[] key;
        private readonly RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();
        private bool disposed;

        public MessengerClient(MessengerChannel channel, byte[] key)
        {
            this.channel = channel ?? throw new ArgumentNullException(nameof(channel));
            this.key = key;
        }

        public event EventHandler<DataReceivedEventArgs> DataReceived;
        public event EventHandler Disconnected;

        public Task SendMessageAsync(Guid id, byte[] data, CancellationToken cancellationToken) => SendMessageAsync(new RawMessage(id, data), cancellationToken);
        /// <summary>
        /// Runs until a read fails: a closed channel, a negative length, a decryption error or
        /// cancellation all land in the catch and raise Disconnected once.
        /// </summary>
        public async Task ReadIncomingMessagesAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (true)
                {
                    var message = await ReceiveMessageAsync(cancellationToken).ConfigureAwait(false);
                    this.OnDataReceived(new DataReceivedEventArgs(message.Id, message.Data));
                }
            }
            catch
            {
                this.OnDisconnected();
            }
        }

        private Task SendMessageAsync(RawMessage message, CancellationToken cancellationToken)
        {
            var encryptedPacket = this.EncryptWithLengthPrefix(message);
            return this.channel.WriteAsync(encryptedPacket, 0, encryptedPacket.Length, cancellationToken);
        }
        private async Task<RawMessage> ReceiveMessageAsync(CancellationToken cancellationToken)
        {
            // Reads exactly length bytes or throws. A read returning 0 means the other end closed,
            // and is reported as TaskCanceledException.
            async Task<byte[]> ReadLengthAsync(int length)
            {
                if (length < 0)
                    throw new InvalidDataException("Invalid message length.");
                if (length == 0)
                    return new byte[0];

                // A payload of up to 81920 bytes is read straight into an array of its exact size.
                // A larger one, say 200000 bytes, is read through this buffer in chunks of at most
                // 81920 into a MemoryStream.
                var buffer = new byte[Math.Min(length, 81920)];
                if (buffer.Length == length)
                {
                    var bytesRead = 0;
                    while (bytesRead < length)
                    {
                        var count = await this.channel.ReadAsync(buffer, bytesRead, length - bytesRead, cancellationToken).ConfigureAwait(false);
                        if (count == 0)
                            throw new TaskCanceledException();

                        bytesRead += count;
                    }

                    return buffer;
                }

                // larger payloads are collected as they arrive rather than allocated up front
                using (var result = new MemoryStream())
                {
                    var remaining = length;
                    while (remaining > 0)
                    {
                        var count = await this.channel.ReadAsync(buffer, 0, Math.Min(buffer.Length, remaining), cancellationToken).ConfigureAwait(false);
                        if (count == 0)
                            throw new TaskCanceledException();

                        result.Write(buffer, 0, count);
                        remaining -= count;
                    }

                    return result.ToArray();
                }
            }

            if (this.key == null)
            {
                var lengthBytes = await ReadLengthAsync(4).ConfigureAwait(false);
                // This length counts only the payload; the 16-byte id is read separately.
                var length = BitConverter.ToInt32(lengthBytes, 0);

                var idBytes = await ReadLengthAsync(16).ConfigureAwait(false);
                var id = new Guid(idBytes);

                var dataBytes = await ReadLengthAsync(length).ConfigureAwait(false);

                return new RawMessage(id, dataBytes);
            }
            else
            {
                var lengthBytes = await ReadLengthAsync(4).ConfigureAwait(false);
                // Here the length counts only the ciphertext, not the IV read before it.
                var length = BitConverter.ToInt32(lengthBytes, 0);

                var ivBytes = await ReadLengthAsync(16).ConfigureAwait(false);
                var encryptedData = await ReadLengthAsync(length).ConfigureAwait(false);

                return this.Decrypt(ivBytes, encryptedData);
            }
        }

        /// <summary>
        /// Stores the value low byte first, so 300 becomes 0x2C, 0x01, 0x00, 0x00, the same order
        /// BinaryWriter uses for the encrypted framing.
        /// </summary>
        private static void WriteBytes(int value, byte[] destination, int offset)
        {
            destination[0] = (byte)value;
            destination[1] = (byte)((value >> 8) & 0xFF);
            destination[2] = (byte)((value >> 16) & 0xFF);
            destination[3] = (byte)((value >> 24) & 0xFF);
        }

        private byte[] EncryptWithLengthPrefix(RawMessage message)
        {
            if (this.key == null)
            {
                // The 20 extra bytes hold the 4-byte length and the 16-byte id, so a 100-byte
                // payload makes a 120-byte frame.
                var writeBuffer = new byte[message.Data.Length + 20];
                WriteBytes(message.Data.Length, writeBuffer, 0);
                Buffer.BlockCopy(message.Id.ToByteArray(), 0, writeBuffer, 4, 16);
                Buffer.BlockCopy(message.Data, 0, writeBuffer, 20, message.Data.Length);
                return writeBuffer;
            }
            else
            {
                using (var ciphertextStream = new MemoryStream())
                using (var ciphertextWriter = new BinaryWriter(ciphertextStream, Encoding.UTF8, true))
                {
                    // reserve space for length prefix
                    ciphertextWriter.Write(0);
                    // Flushing puts the four placeholder bytes into the stream before the IV is
                    // written to it directly.
                    ciphertextWriter.Flush();

                    using (var aes = this.GetAesProvider(this.GenerateIV()))
                    {
                        // write IV to "ciphertext"
                        ciphertextStream.Write(aes.IV, 0, aes.IV.Length);

                        using (var encryptor = aes.CreateEncryptor())
                        using (var cryptoStream = new CryptoStream(new Privobex.IO.UndisposableStream(ciphertextStream), encryptor, CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(message.Id.ToByteArray(), 0, 16);
                            cryptoStream.Write(message.Data, 0, message.Data.Length);
                        }
                    }

                    // write length prefix
                    ciphertextStream.Position = 0;
                    // Subtracts the 4-byte prefix and the 16-byte IV so the prefix holds only the
                    // ciphertext length. With default PKCS7 padding, a 10-byte payload gives 26
                    // plaintext bytes, 32 ciphertext bytes and a prefix of 32.
                    ciphertextWriter.Write((int)ciphertextStream.Length - 16 - 4);

                    return ciphertextStream.ToArray();
                }
            }
        }
        /// <summary>
        /// Decrypts with the received IV and splits the plaintext into the leading 16-byte id and
        /// the remaining payload.
        /// </summary>
        private RawMessage Decrypt(byte[] iv, byte[] encryptedData)
        {
            using (var plainTextStream = new MemoryStream())
            {
                using (var aes = this.GetAesProvider(iv))
                using (var decryptor = aes.CreateDecryptor())
                using (var cipherStream = new CryptoStream(new MemoryStream(encryptedData, false), decryptor, CryptoStreamMode.Read))
                {
                    cipherStream.CopyTo(plainTextStream);
                }

                var plainText = plainTextStream.ToArray();

                var idBytes = new byte[16];
                Buffer.BlockCopy(plainText, 0, idBytes, 0, 16);

                var dataBytes = new byte[plainText.Length - 16];
                Buffer.BlockCopy(plainText, 16, dataBytes, 0, dataBytes.Length);

                return new RawMessage(new Guid(idBytes), dataBytes);
            }
        }
        /// <summary>
        /// Uses AesManaged and falls back to AesCryptoServiceProvider if constructing it throws;
        /// the caller disposes the returned object.
        /// </summary>
        private Aes GetAesProvider(byte[] iv)
        {
            Aes aes;
            try
            {
                aes = new AesManaged();
            }
            catch
            {
                aes = new AesCryptoServiceProvider();
            }
            aes.KeySize = 256;
            aes.Key = this.key;
            aes.IV = iv;

            return aes;
        }
        /// <summary>
        /// A fresh random IV for each frame, sent in clear ahead of the ciphertext.
        /// </summary>
        private byte[] GenerateIV()
        {
            var iv = new byte[16];
            this.random.GetBytes(iv);
            return iv;
        }

        /// <summary>
        /// After the first call, further calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!this.disposed)
            {
                this.channel?.Dispose();
                this.random.Dispose();
                this.disposed = true;
            }
        }

        /// <summary>
        /// Handlers run on the thread pool so a slow handler doesn't stall the read loop; as a
        /// result, handlers for successive messages may run at the same time.
        /// </summary>
        private void OnDataReceived(DataReceivedEventArgs e) => Task.Factory.StartNew(() => this.DataReceived?.Invoke(this, e));
        private void OnDisconnected() => Task.Factory.StartNew(() => this.Disconnected?.Invoke(this, EventArgs.Empty));

        private sealed class RawMessage
        {
            public RawMessage(Guid id, byte[] data)
            {
                this.Id = id;
                this.Data = data;
            }

            public Guid Id { get; }
            public byte[] Data { get; }
        }
    }
}
