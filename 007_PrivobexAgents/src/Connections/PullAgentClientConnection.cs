using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Hosting;

#nullable enable

namespace Privobex.Agents.Connections
{
    /// <summary>
    /// The agent's end of a pull connection (see <see cref="PullAgentServerConnection"/>): the agent dials the server's
    /// listener, says who it is, and runs the commands the server sends.
    /// </summary>
    internal sealed class PullAgentClientConnection : PullAgentConnection, IClientConnection
    {
        private readonly TcpClient tcpClient;

        private PullAgentClientConnection(TcpClient tcpClient, Stream stream, IMetaPullAgentEnvironment environment) : base(stream)
        {
            this.tcpClient = tcpClient;
            this.MetaAgentEnvironment = environment;
        }

        public IMetaAgentEnvironment MetaAgentEnvironment { get; }
        public string? GetDefaultInstanceId() => null;

        /// <summary>
        /// Connects to the listener at <paramref name="hostName"/>:<paramref name="port"/> as the agent with
        /// <paramref name="uniqueId"/>; <paramref name="validateCertificate"/> decides whether the listener's certificate is trusted.
        /// </summary>
        public static async Task<PullAgentClientConnection> ConnectAsync(string hostName, int port, byte[] uniqueId, IMetaPullAgentEnvironment environment, RemoteCertificateValidationCallback? validateCertificate, CancellationToken cancellationToken)
        {
            var tcpClient = new TcpClient();
            try
            {
                try
                {
                    await tcpClient.ConnectAsync(hostName, port, cancellationToken).ConfigureAwait(false);
                }
                catch (SocketException ex)
                {
                    throw new AgentConnectionException(AgentConnectionError.CouldNotConnect, $"Could not connect to {hostName}:{port}: {ex.Message}", ex);
                }

                var ssl = new SslStream(tcpClient.GetStream(), false, validateCertificate);
                try
                {
                    await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = hostName }, cancellationToken).ConfigureAwait(false);
                }
                catch (System.Security.Authentication.AuthenticationException ex)
                {
                    throw new AgentConnectionException(AgentConnectionError.BadCertificate, ex);
                }

                var handshake = new MemoryStream();
                handshake.Write(PullProtocolGuid.ToByteArray());
                handshake.WriteInt32(AgentProtocolVersions.PullAgent1);
                handshake.WriteInt32(uniqueId.Length);
                handshake.Write(uniqueId);
                var version = typeof(PullAgentClientConnection).Assembly.GetName().Version!;
                handshake.WriteInt32(version.Major);
                handshake.WriteInt32(version.Minor);
                handshake.WriteInt32(Math.Max(version.Build, 0));
                await ssl.WriteAsync(handshake.ToArray(), cancellationToken).ConfigureAwait(false);
                await ssl.FlushAsync(cancellationToken).ConfigureAwait(false);

                var status = new byte[1];
                if (await ssl.ReadBlockTimeoutAsync(status, 0, 1).ConfigureAwait(false) != 1)
                    throw new AgentConnectionException(AgentConnectionError.ConnectionRefused);
                if (status[0] != 0)
                    throw new AgentConnectionException((AgentConnectionError)status[0]);

                return new PullAgentClientConnection(tcpClient, ssl, environment) { IsConnected = true };
            }
            catch
            {
                tcpClient.Dispose();
                throw;
            }
        }

        /// <summary>Runs the commands that the server sends until it disconnects.</summary>
        public async Task ProcessMessagesAsync(AgentCommandDispatcher productDispatcher)
        {
            var queue = new MessageQueue((session, code, data) => this.SendMessageAsync(new AgentMessageContainer(code, session, new MemoryStream(data)), default));
            var processors = new ConcurrentDictionary<int, AgentMessageProcessor>();
            try
            {
                AgentMessageContainer? message;
                while ((message = await this.ReceiveMessageAsync(default).ConfigureAwait(false)) != null)
                {
                    int sessionId = message.SessionId;
                    var processor = processors.GetOrAdd(sessionId, id => new AgentMessageProcessor(this, productDispatcher, (code, data) => queue.Enqueue(id, code, data)));
                    processor.Process(message.MessageTypeCode, message.MessageData);
                }
            }
            finally
            {
                queue.Complete();
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
                this.tcpClient.Dispose();
        }
    }
}
