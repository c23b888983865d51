/*
 * Runs an agent listener on a loopback port and talks to it over raw TCP to check the handshake,
 * meta-command dispatch and command serialization. TestConnection frames traffic as a 4-byte
 * length followed by the body. TestListener answers a good handshake with a single byte, then
 * loops: it reads frames, decodes each with a formatter, dispatches it through the meta dispatcher
 * and writes back any response. The tests play the client by hand: they send the protocol GUID,
 * wait for the one-byte acknowledgement, then exchange frames built with a formatter of the same
 * kind as the listener's. Two tests skip the network and round-trip commands through
 * SerializeInternal and DeserializeInternal.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Agents.Commands;
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;
using Xunit;

namespace Privobex.Agents.Tests
{
    /// <summary>
    /// A push connection as the tests frame it: the client sends the protocol GUID, then length-prefixed messages.
    /// </summary>
    internal sealed class TestConnection : AgentConnection, IIncomingConnection, IClientConnection
    {
        /// <summary>
        /// Keeps the remote endpoint captured at construction; the base class is given only the
        /// network stream.
        /// </summary>
        public TestConnection(TcpClient tcpClient) : base(tcpClient.GetStream()) => this.TcpEndPoint = tcpClient.Client.RemoteEndPoint;

        public EndPoint TcpEndPoint { get; set; }
        /// <summary>
        /// Both members return null, so these connections carry no meta environment and no default
        /// instance id.
        /// </summary>
        public IMetaAgentEnvironment MetaAgentEnvironment => null;
        public string GetDefaultInstanceId() => null;

        /// <summary>
        /// The handshake is the 16 bytes of the protocol GUID. A short read, such as a peer closing
        /// early, throws BadHandshake, and so does any other GUID. Only a match marks the
        /// connection as connected.
        /// </summary>
        public async Task ReceiveHandshakeAsync(CancellationToken cancellationToken)
        {
            var guid = new byte[16];
            if (await this.Stream.ReadBlockAsync(guid, 0, 16, cancellationToken) != 16 || new Guid(guid) != ProtocolGuid)
                throw new AgentConnectionException(AgentConnectionError.BadHandshake);
            this.IsConnected = true;
        }

        /// <summary>
        /// Writes one frame: a 4-byte length from WriteInt32Async, then the payload. The data must
        /// be a MemoryStream, and ToArray takes its whole buffer whatever its position. A 5-byte
        /// payload goes out as 4 header bytes plus 5 body bytes.
        /// </summary>
        public static async Task WriteFrameAsync(Stream stream, Stream data)
        {
            var bytes = ((MemoryStream)data).ToArray();
            await stream.WriteInt32Async(bytes.Length, default);
            await stream.WriteAsync(bytes, 0, bytes.Length);
        }
        /// <summary>
        /// Reads one frame. It returns null when fewer than 4 header bytes arrive, which is how the
        /// message loop notices that the peer has closed. BitConverter decodes the length in the
        /// machine's byte order, and that length sizes the body buffer, so a length of 5 reads
        /// exactly 5 more bytes.
        /// </summary>
        public static async Task<Stream> ReadFrameAsync(Stream stream)
        {
            var header = new byte[4];
            if (await stream.ReadBlockAsync(header, 0, 4, default) != 4)
                return null;
            var body = new byte[BitConverter.ToInt32(header, 0)];
            await stream.ReadBlockTimeoutAsync(body, 0, body.Length);
            return new MemoryStream(body);
        }
    }

    /// <summary>
    /// Listens on the loopback address. The formatter factory is called once per accepted
    /// connection, so each connection gets its own formatter.
    /// </summary>
    internal sealed class TestListener : AgentListener<TestConnection>
    {
        private readonly Func<MessageFormatter> createFormatter;

        public TestListener(int port, Func<MessageFormatter> createFormatter) : base(IPAddress.Loopback, port) => this.createFormatter = createFormatter;

        /// <summary>
        /// Allows 5 seconds for a handshake and at most 4 handshakes at once; the three log hooks
        /// discard their messages.
        /// </summary>
        public override TimeSpan HandshakeTimeout => TimeSpan.FromSeconds(5);
        public override int MaxConcurrentHandshakes => 4;
        protected override void LogDebug(string message) { }
        protected override void LogInfo(string message) { }
        protected override void LogError(string message) { }
        protected override TestConnection CreateConnection(TcpClient tcpClient) => new(tcpClient);
        /// <summary>
        /// After a good handshake, writes the single byte 1 back; the client side waits for this
        /// byte before sending frames.
        /// </summary>
        protected override Task OnHandshakeReceivedAsync(TestConnection channel, CancellationToken cancellationToken) => channel.Stream.WriteAsync(new byte[] { 1 }, 0, 1, cancellationToken);

        protected override async Task ProcessIncomingMessagesAsync(TestConnection channel)
        {
            // The formatter and the connection are both disposed when the loop ends, which happens
            // once ReadFrameAsync returns null.
            using var formatter = this.createFormatter();
            using (channel)
            {
                Stream frame;
                while ((frame = await TestConnection.ReadFrameAsync(channel.Stream)) != null)
                {
                    var message = formatter.GetIncomingMessage(frame);
                    // Each decoded message is dispatched by its type code. A null response writes
                    // nothing back; any other response goes out as a MessageResponse frame.
                    var response = await AgentCommandDispatcher.MetaDispatcher.ExecuteCommandAsync(message.MessageTypeCode, message.MessageData, channel);
                    if (response != null)
                        await TestConnection.WriteFrameAsync(channel.Stream, formatter.GetOutgoingMessageStream(MessageTypeCodes.MessageResponse, response));
                }
            }
        }
    }

    public sealed class AgentListenerTests
    {
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Runs once with plain formatting and once with AES, so the same request and response path
        /// is checked through both formatters.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task ListenerAnswersMetaCommand(bool aes)
        {
            // A fixed seed gives the same 32-byte key on every run. The factory captures it, so
            // the listener and the client build formatters with the same key.
            var key = new byte[32];
            new Random(1).NextBytes(key);
            Func<MessageFormatter> createFormatter = () => aes
                ? MessageFormatter.CreateAes(AgentProtocolVersions.Agent2, key, null)
                : MessageFormatter.CreateStandard(AgentProtocolVersions.Agent2);

            int port = FreePort();

            using var listener = new TestListener(port, createFormatter);
            // The accept loop runs in the background and is not awaited.
            _ = listener.WaitForConnectionsAsync();

            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, port);
            var stream = client.GetStream();
            // Sending the protocol GUID completes the handshake. Reading back the byte 1 confirms
            // the listener accepted it before any frame is sent.
            await stream.WriteAsync(AgentConnection.ProtocolGuid.ToByteArray());
            Assert.Equal(1, stream.ReadByte());

            using var formatter = createFormatter();
            var command = new GetMetaAgentEnvironmentInfoCommand { Id = Guid.NewGuid() };
            var request = new MemoryStream();
            // The command body is serialized into a MemoryStream and rewound, then wrapped by the
            // formatter under the meta command's type code.
            command.SerializeInternal(request);
            request.Position = 0;
            await TestConnection.WriteFrameAsync(stream, formatter.GetOutgoingMessageStream(MessageTypeCodes.GetMetaAgentEnvironmentInfo, request));

            var reply = formatter.GetIncomingMessage(await TestConnection.ReadFrameAsync(stream));
            Assert.Equal(MessageTypeCodes.MessageResponse, reply.MessageTypeCode);
            // The reply payload starts with the 16-byte command id, then a byte expected to be 0,
            // then the response body, which the command itself deserializes.
            var id = new byte[16];
            reply.MessageData.ReadExactly(id);
            Assert.Equal(command.Id, new Guid(id));
            Assert.Equal(0, reply.MessageData.ReadByte());
            var info = (MetaAgentEnvironmentInfo)((IAgentCommandWithResponse)command).DeserializeResponse(reply.MessageData);
            // Expects Linux when run on Linux and Windows on any other OS, along with the Net50
            // framework value.
            Assert.Equal(RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? PrivobexAgentPlatform.Linux : PrivobexAgentPlatform.Windows, info.Platform);
            Assert.Equal(PrivobexAgentFramework.Net50, info.Framework);
        }

        [Fact]
        public async Task BadHandshakeIsDropped()
        {
            int port = FreePort();

            using var listener = new TestListener(port, () => MessageFormatter.CreateStandard(AgentProtocolVersions.Agent2));
            _ = listener.WaitForConnectionsAsync();

            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, port);
            var stream = client.GetStream();
            // A random GUID fails the handshake, so the listener closes the socket without the
            // acknowledgement byte and ReadByte returns -1 for end of stream. The 5-second read
            // timeout makes a socket left open throw instead of hanging.
            await stream.WriteAsync(Guid.NewGuid().ToByteArray());
            stream.ReadTimeout = 5000;
            Assert.Equal(-1, stream.ReadByte());
        }

        [Fact]
        public void CommandWithIdAndPasswordSurvivesSerialization()
        {
            // The SecureString is filled char by char from text with a non-ASCII character, so the
            // round trip covers more than plain ASCII.
            var password = new SecureString();
            foreach (var c in "pässword")
                password.AppendChar(c);
            var sent = new SetConnectionContextCommand { Id = Guid.NewGuid(), Product = AgentType.BuildMaster, InstanceId = "i1", UserName = "u", Password = password };
            var stream = new MemoryStream();
            sent.SerializeInternal(stream);
            stream.Position = 0;

            // GetCommand supplies an empty command for the type code, and DeserializeInternal
            // fills it from the bytes SerializeInternal wrote.
            var received = (SetConnectionContextCommand)AgentCommandDispatcher.MetaDispatcher.GetCommand(MessageTypeCodes.SetConnectionContext);
            received.DeserializeInternal(stream);
            Assert.Equal(sent.Id, received.Id);
            Assert.Equal(AgentType.BuildMaster, received.Product);
            Assert.Equal("i1", received.InstanceId);
            Assert.Equal("u", received.UserName);
            // NetworkCredential only turns the SecureString back into a plain string for
            // comparison.
            Assert.Equal("pässword", new NetworkCredential(string.Empty, received.Password).Password);

            // Code 99 is expected to have no command, so GetCommand throws with reason
            // UnknownCommand.
            var unknown = Assert.Throws<AgentConnectionException>(() => AgentCommandDispatcher.MetaDispatcher.GetCommand(99));
            Assert.Equal(AgentConnectionError.UnknownCommand, unknown.Reason);
        }

        [Fact]
        public async Task UpdateWhoseLargeFileEndsEarlyFailsInsteadOfHanging()
        {
            // One 100000-byte file is serialized and the stream is cut to its first 50000 bytes,
            // so the file data ends partway. Deserializing must throw EndOfStreamException.
            // WaitAsync turns a read that waits forever into a 10-second timeout failure rather
            // than a stuck run.
            var sent = new UpdateAgentCommand { AgentType = AgentType.BuildMaster, Assemblies = [new UpdateAgentCommand.UpdateFile("agent.dll", DateTime.UtcNow, new MemoryStream(new byte[100000]))] };
            var stream = new MemoryStream();
            sent.SerializeInternal(stream);
            var cut = new MemoryStream(stream.ToArray(), 0, 50000);

            var received = (UpdateAgentCommand)AgentCommandDispatcher.MetaDispatcher.GetCommand(MessageTypeCodes.UpdateAgent);
            await Assert.ThrowsAsync<EndOfStreamException>(() => Task.Run(() => received.DeserializeInternal(cut)).WaitAsync(TimeSpan.FromSeconds(10)));
        }
    }
}
