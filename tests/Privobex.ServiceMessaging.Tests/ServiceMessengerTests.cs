/*
 * Checks the service messenger over TCP, named pipes and an in-process transport. StartPairAsync
 * creates a server with a key factory and one EchoMessage handler, starts it and waits 300 ms. It
 * then creates and starts a client on the same endpoint with its own key factory, and the tests
 * send messages and await responses. Mismatched keys are expected to produce no response, so those
 * tests bound the wait with a 2-second cancellation token.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Privobex.ServiceMessaging;
using Xunit;

namespace Privobex.ServiceMessaging.Tests
{
    public sealed class EchoMessage : ServiceMessage
    {
        public string Text { get; set; }
    }

    public sealed class ServiceMessengerTests
    {
        private static string FreeTcpEndpoint()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "tcp://127.0.0.1:" + port;
        }

        private static async Task<(ServiceMessenger server, ServiceMessenger client)> StartPairAsync(string serverEndpoint, EncryptionKey serverKey, EncryptionKey clientKey, Func<EchoMessage, object> handler)
        {
            // Keys are supplied through factories rather than values; the reconnect test relies on
            // this by changing the captured variable between calls.
            var server = ServiceMessenger.CreateServer(serverEndpoint, () => serverKey);
            server.AddHandler(handler);
            server.Start();
            await Task.Delay(300);
            var client = ServiceMessenger.CreateClient(serverEndpoint, () => clientKey);
            client.Start();
            return (server, client);
        }

        [Theory]
        [InlineData("tcp")]
        [InlineData("pipe")]
        public async Task ClientAndServerExchangeMessageAndResponse(string protocol)
        {
            // Pipe names get a fresh GUID so that runs don't collide.
            var endpoint = protocol == "tcp" ? FreeTcpEndpoint() : "pipe://privobex-test-" + Guid.NewGuid().ToString("N");
            var key = EncryptionKey.Generate();
            var (server, client) = await StartPairAsync(endpoint, key, key, m => m.Text.ToUpperInvariant());
            using (server)
            using (client)
            {
                var response = await client.SendMessageWithResponseAsync(new EchoMessage { Text = "hello" });
                Assert.Equal("HELLO", response);
            }
        }

        [Fact]
        public async Task WrongKeyGetsNoResponse()
        {
            bool handled = false;
            // Server and client get different generated keys, so the handler must never run and
            // the request ends only when the token cancels it.
            var (server, client) = await StartPairAsync(FreeTcpEndpoint(), EncryptionKey.Generate(), EncryptionKey.Generate(), m => handled = true);
            using (server)
            using (client)
            using (var cts = new CancellationTokenSource(2000))
            {
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.SendMessageWithResponseAsync(new EchoMessage { Text = "x" }, cts.Token));
                Assert.False(handled);
            }
        }

        [Fact]
        public async Task AConnectionWithTheWrongKeyIsClosedAndTheNextCallConnectsAgain()
        {
            var endpoint = "pipe://privobex-test-" + Guid.NewGuid().ToString("N");
            var serverKey = EncryptionKey.Generate();
            var clientKey = EncryptionKey.Generate();
            using var server = ServiceMessenger.CreateServer(endpoint, () => serverKey);
            server.AddHandler<EchoMessage, object>(m => m.Text.ToUpperInvariant());
            server.Start();
            await Task.Delay(300);
            using var client = ServiceMessenger.CreateClient(endpoint, () => clientKey);
            client.Start();

            using (var cts = new CancellationTokenSource(2000))
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.SendMessageWithResponseAsync(new EchoMessage { Text = "x" }, cts.Token));

            // the key as it now reads, on a new connection
            clientKey = serverKey;
            // Expects the uppercase reply, which shows the connection that failed was not reused.
            Assert.Equal("HELLO", await client.SendMessageWithResponseAsync(new EchoMessage { Text = "hello" }));
        }

        [Fact]
        public async Task HandlerFailuresComeBackAsRemoteMessageException()
        {
            // The internal server and client are linked directly, with no endpoint or key.
            using var server = ServiceMessenger.CreateInternalServer();
            // The text "throw" makes the handler throw; any other text returns a bare object,
            // which the second call uses to produce a response that cannot be serialized.
            server.AddHandler<EchoMessage, object>(m => m.Text == "throw" ? throw new InvalidOperationException("boom") : new object());
            server.Start();
            using var client = ServiceMessenger.CreateInternalClient(server);
            client.Start();

            var thrown = await Assert.ThrowsAsync<RemoteMessageException>(() => client.SendMessageWithResponseAsync(new EchoMessage { Text = "throw" }));
            // The remote failure's message is the exception's type name and its message joined by
            // a colon and a space.
            Assert.Equal("System.InvalidOperationException: boom", thrown.Message);

            // a response that cannot be serialized is reported, not dropped
            thrown = await Assert.ThrowsAsync<RemoteMessageException>(() => client.SendMessageWithResponseAsync(new EchoMessage { Text = "object" }));
            Assert.Contains("SerializationException", thrown.Message);
        }
    }
}
