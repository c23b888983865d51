/*
 * Accepts TCP clients on every local IPv4 address at the given port, wraps each one in a channel
 * and passes it to the base listener's ClientConnected; ServiceMessengerService.Start runs
 * ListenAsync on a background task.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Privobex.Diagnostics;

namespace Privobex.ServiceMessaging
{
    internal sealed class TcpMessengerListener : MessengerListener
    {
        private readonly TcpListener tcpListener;

        public TcpMessengerListener(int port, System.Func<EncryptionKey> getKey)
            : base(getKey)
        {
            this.tcpListener = new TcpListener(IPAddress.Any, port);
        }

        public override async Task ListenAsync()
        {
            // The argument 10 is the backlog of pending connections.
            this.tcpListener.Start(10);
            // The loop has no exit and ends only when accepting throws, as after Dispose stops the
            // listener.
            while (true)
            {
                var client = await this.tcpListener.AcceptTcpClientAsync().ConfigureAwait(false);

                var channel = MessengerChannel.CreateTcp(client);

                this.ClientConnected(channel);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // Errors from stopping are swallowed so that base disposal still runs.
                    this.tcpListener.Stop();
                }
                catch
                {
                }
            }

            base.Dispose(disposing);
        }
    }
}
