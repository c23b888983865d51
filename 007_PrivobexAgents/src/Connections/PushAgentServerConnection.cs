using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Hosting;

#nullable enable

namespace Privobex.Agents.Connections
{
    /// <summary>
    /// The agent's end of a push connection (see <see cref="PushAgentConnection"/>): checks the server's handshake
    /// against the agent's key and runs the commands that come in.
    /// </summary>
    internal sealed class PushAgentServerConnection : PushAgentConnection, IIncomingConnection, IClientConnection
    {
        private readonly TcpClient tcpClient;
        private readonly byte[]? encryptionKey;
        private MessageQueue? queue;

        public PushAgentServerConnection(TcpClient tcpClient, byte[]? encryptionKey, IMetaAgentEnvironment metaAgentEnvironment) : base(tcpClient.GetStream())
        {
            this.tcpClient = tcpClient;
            this.encryptionKey = encryptionKey;
            this.MetaAgentEnvironment = metaAgentEnvironment;
            this.TcpEndPoint = tcpClient.Client.RemoteEndPoint!;
        }

        public EndPoint TcpEndPoint { get; set; }
        public IMetaAgentEnvironment MetaAgentEnvironment { get; }
        public int ProtocolVersion { get; private set; }

        /// <summary>Null: the server names the instance in each command that needs one.</summary>
        public string? GetDefaultInstanceId() => null;

        public async Task ReceiveHandshakeAsync(CancellationToken cancellationToken)
        {
            // Header layout: 16-byte protocol GUID, a 4-byte version at offset 16 and the
            // encryption mode byte at offset 20.
            var header = new byte[21];
            // A short read means the stream ended before the header was complete; it is refused
            // just like a wrong GUID.
            if (await this.Stream.ReadBlockAsync(header, 0, 21, cancellationToken).ConfigureAwait(false) != 21 || new Guid(header.AsSpan(0, 16)) != ProtocolGuid)
                throw await this.RefuseAsync(AgentConnectionError.BadHandshake, cancellationToken).ConfigureAwait(false);

            this.ProtocolVersion = BitConverter.ToInt32(header, 16);
            var mode = (AgentEncryptionMode)header[20];
            // Only the Agent2 version is accepted, and SSL mode is refused on this connection.
            if (this.ProtocolVersion != AgentProtocolVersions.Agent2 || mode == AgentEncryptionMode.Ssl)
                throw await this.RefuseAsync(AgentConnectionError.BadHandshake, cancellationToken).ConfigureAwait(false);

            if (mode == AgentEncryptionMode.Aes)
            {
                // In AES mode the next frame is a challenge, encrypted with the server's key, that
                // must decrypt to the protocol GUID. A null frame means the stream ended.
                var challenge = await this.ReadFrameAsync(cancellationToken).ConfigureAwait(false);
                if (this.encryptionKey == null || challenge == null)
                    throw await this.RefuseAsync(AgentConnectionError.BadEncryptionKey, cancellationToken).ConfigureAwait(false);

                // The formatter is assigned before the check, but a failed check refuses the
                // connection by throwing.
                this.Formatter = MessageFormatter.CreateAes(this.ProtocolVersion, this.encryptionKey, null);
                try
                {
                    var message = this.Formatter.GetIncomingMessage(challenge);
                    var guid = new byte[16];
                    if (message.MessageData.Read(guid, 0, 16) != 16 || new Guid(guid) != ProtocolGuid)
                        throw new AgentConnectionException(AgentConnectionError.BadEncryptionKey);
                }
                catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or AgentConnectionException or EndOfStreamException)
                {
                    // A wrong key shows up as a cryptographic error, a short payload or a GUID
                    // mismatch; all of them are reported as BadEncryptionKey.
                    throw await this.RefuseAsync(AgentConnectionError.BadEncryptionKey, cancellationToken).ConfigureAwait(false);
                }
            }
            else if (this.encryptionKey != null)
            {
                // An agent that has a key refuses plain connections, so it never runs unencrypted.
                throw await this.RefuseAsync(AgentConnectionError.BadEncryptionKey, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                this.Formatter = MessageFormatter.CreateStandard(this.ProtocolVersion);
            }
        }

        /// <summary>Accepts the connection, telling the server this agent's version.</summary>
        public async Task AcceptAsync(Version agentVersion, CancellationToken cancellationToken)
        {
            var reply = new MemoryStream();
            // The leading 0 byte means accepted; a refusal sends the error code as its single byte
            // instead. Major, minor and build follow as Int32 values.
            reply.WriteByte(0);
            reply.WriteInt32(agentVersion.Major);
            reply.WriteInt32(agentVersion.Minor);
            // Version.Build is -1 when it is unset; it is sent as 0.
            reply.WriteInt32(Math.Max(agentVersion.Build, 0));
            await this.Stream.WriteAsync(reply.ToArray(), cancellationToken).ConfigureAwait(false);
            this.IsConnected = true;
        }

        /// <summary>Runs the commands that arrive, with <paramref name="productDispatcher"/> for the product agent's, until the server disconnects.</summary>
        public async Task ProcessMessagesAsync(AgentCommandDispatcher productDispatcher)
        {
            // Replies from the processor are queued with key 0 rather than written directly, and
            // the queue sends them through SendMessageAsync.
            this.queue = new MessageQueue((_, code, data) => this.SendMessageAsync(code, data));
            var processor = new AgentMessageProcessor(this, productDispatcher, (code, data) => this.queue.Enqueue(0, code, data));
            try
            {
                MemoryStream? frame;
                // A null frame means the server closed the connection. The token is default, so
                // only a disconnect or an exception ends this loop.
                while ((frame = await this.ReadFrameAsync(default).ConfigureAwait(false)) != null)
                {
                    var message = this.Formatter!.GetIncomingMessage(frame);
                    processor.Process(message.MessageTypeCode, message.MessageData);
                }

                // Reached only when the loop ends cleanly. An exception from reading or processing
                // skips it, but the finally block still completes the queue.
                this.OnDisconnected(true);
            }
            finally
            {
                this.queue.Complete();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The TcpClient is disposed after the base class has disposed its stream.
            base.Dispose(disposing);
            if (disposing)
                this.tcpClient.Dispose();
        }

        /// <summary>
        /// The reason is sent as one byte on a best-effort basis, and an IOException is ignored
        /// because the peer may already be gone. The exception is returned so callers can write
        /// "throw await".
        /// </summary>
        private async Task<Exception> RefuseAsync(AgentConnectionError reason, CancellationToken cancellationToken)
        {
            try
            {
                await this.Stream.WriteAsync(new[] { (byte)reason }, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException)
            {
            }

            return new AgentConnectionException(reason);
        }
    }
}
