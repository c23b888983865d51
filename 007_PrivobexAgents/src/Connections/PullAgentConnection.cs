/*
 * Sends and receives framed pull-agent messages over the base stream. Each frame is a 12-byte
 * header of three 32-bit integers (session id, message type code and body length), followed by the
 * body. ReceiveMessageAsync returns null when the peer has closed or the stream is disposed. It
 * throws AgentConnectionException when a frame arrives incomplete or with a negative length.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.Connections
{
    internal abstract class PullAgentConnection : AgentConnection
    {
        protected static readonly Guid PullProtocolGuid = new("8E67306B-75F2-453B-AB92-1BB208D48D92");

        protected PullAgentConnection(Stream stream) : base(stream)
        {
        }

        public virtual async Task SendMessageAsync(AgentMessageContainer message, CancellationToken cancellationToken)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            if (Disposed)
                throw new ObjectDisposedException(nameof(PullAgentConnection));

            if (!IsConnected)
                throw new InvalidOperationException("The channel is not connected.");

            await Stream.WriteInt32Async(message.SessionId, cancellationToken).ConfigureAwait(false);
            await Stream.WriteInt32Async(message.MessageTypeCode, cancellationToken).ConfigureAwait(false);
            // The length sent is the stream's full Length, but CopyToAsync sends only from the
            // current position, so MessageData must be at position 0 for the header and body to
            // agree.
            await Stream.WriteInt32Async((int)message.MessageData.Length, cancellationToken).ConfigureAwait(false);
            await message.MessageData.CopyToAsync(this.Stream, 65536, cancellationToken).ConfigureAwait(false);
            await this.Stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        public async Task<AgentMessageContainer> ReceiveMessageAsync(CancellationToken cancellationToken)
        {
            if (Disposed)
                throw new ObjectDisposedException(nameof(PullAgentConnection));

            if (!IsConnected)
                throw new Exception("The channel is not connected.");

            byte[] buffer = new byte[12];

            int read;
            try
            {
                read = await Stream.ReadBlockAsync(buffer, 0, 12, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation during the header read surfaces as a TimeoutException, with the
                // OperationCanceledException kept as its inner exception.
                throw new TimeoutException("Connection timed out while receiving message header.", ex);
            }
            catch (ObjectDisposedException)
            {
                return null;
            }

            // Zero bytes means the peer closed between messages, so Disconnected is raised as
            // graceful. A header that is cut short means the connection dropped.
            if (read == 0)
            {
                this.OnDisconnected(true);
                return null;
            }
            else if (read != 12)
            {
                throw new AgentConnectionException(AgentConnectionError.ConnectionDropped);
            }

            // BitConverter reads the header fields in this machine's byte order.
            int sessionId = BitConverter.ToInt32(buffer, 0);
            int messageTypeCode = BitConverter.ToInt32(buffer, 4);
            int length = BitConverter.ToInt32(buffer, 8);

            if (length < 0)
            {
                throw new AgentConnectionException(AgentConnectionError.SerializationError);
            }

            // The buffer is capped at 64 KiB. For length 150000, the loop reads 65536, 65536, then
            // 18928 bytes; a length of 0 skips the loop and gives an empty body.
            buffer = new byte[Math.Min(length, 65536)];
            var data = new MemoryStream(buffer.Length);
            int remaining = length;

            while (remaining > 0)
            {
                int count = Math.Min(buffer.Length, remaining);
                read = await Stream.ReadBlockTimeoutAsync(buffer, 0, count).ConfigureAwait(false);
                if (read != count)
                {
                    throw new AgentConnectionException(AgentConnectionError.ConnectionDropped);
                }

                data.Write(buffer, 0, read);
                remaining -= read;
            }

            // The returned body wraps data's internal buffer without copying it, limited to the
            // bytes written and read-only.
            return new AgentMessageContainer(messageTypeCode, sessionId, new MemoryStream(data.GetBuffer(), 0, (int)data.Length, false));
        }
    }
}
