using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.Agents.Connections
{
    /// <summary>
    /// The push protocol, where the server connects to the agent. The server opens with the protocol GUID, the protocol
    /// version (Int32) and the encryption mode (a byte); with AES it adds a challenge frame, the protocol GUID encrypted
    /// with the shared key, so the agent can tell a wrong key. The agent answers with a status byte (0, or the
    /// <see cref="AgentConnectionError"/> that refused the connection) and, when accepted, its version (three Int32s).
    /// After that both sides send frames: a length (Int32), then a message as the <see cref="MessageFormatter"/> of the
    /// connection writes it.
    /// </summary>
    internal abstract class PushAgentConnection : AgentConnection
    {
        protected PushAgentConnection(Stream stream) : base(stream)
        {
        }

        protected MessageFormatter? Formatter { get; set; }

        protected async Task WriteFrameAsync(Stream data, CancellationToken cancellationToken)
        {
            var bytes = new byte[data.Length - data.Position];
            data.ReadExactly(bytes);
            var frame = new byte[bytes.Length + 4];
            BitConverter.TryWriteBytes(frame.AsSpan(0, 4), bytes.Length);
            bytes.CopyTo(frame, 4);
            await this.Stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
            await this.Stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        /// <summary>The next frame; null when the other side closed the connection.</summary>
        protected async Task<MemoryStream?> ReadFrameAsync(CancellationToken cancellationToken)
        {
            var header = new byte[4];
            int read;
            try
            {
                read = await this.Stream.ReadBlockAsync(header, 0, 4, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException) when (!cancellationToken.IsCancellationRequested)
            {
                return null;
            }
            catch (ObjectDisposedException)
            {
                return null;
            }

            if (read == 0)
                return null;
            if (read != 4)
                throw new AgentConnectionException(AgentConnectionError.ConnectionDropped);

            int length = BitConverter.ToInt32(header, 0);
            if (length < 0)
                throw new AgentConnectionException(AgentConnectionError.SerializationError);

            var body = new byte[length];
            if (await this.Stream.ReadBlockTimeoutAsync(body, 0, length).ConfigureAwait(false) != length)
                throw new AgentConnectionException(AgentConnectionError.ConnectionDropped);

            return new MemoryStream(body, 0, length, false, true);
        }
        protected Task SendMessageAsync(int messageTypeCode, byte[] data, CancellationToken cancellationToken = default) =>
            this.WriteFrameAsync(this.Formatter!.GetOutgoingMessageStream(messageTypeCode, new MemoryStream(data)), cancellationToken);

        protected override void Dispose(bool disposing)
        {
            if (disposing && !this.Disposed)
                this.Formatter?.Dispose();
            base.Dispose(disposing);
        }
    }
}
