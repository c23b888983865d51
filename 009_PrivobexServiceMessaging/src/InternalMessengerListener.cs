/*
 * Listener for in-process clients. AddClient makes a linked pair of in-memory channels, returns
 * one end and queues the other, and ListenAsync passes each queued end to the base class. No key
 * getter is given, so these clients use unencrypted framing.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Privobex.ServiceMessaging
{
    internal sealed class InternalMessengerListener : MessengerListener
    {
        private readonly AsyncManualResetEvent clientReady = new AsyncManualResetEvent();
        private readonly ConcurrentQueue<MessengerChannel> pendingClients = new ConcurrentQueue<MessengerChannel>();

        public InternalMessengerListener()
            : base(null)
        {
        }

        public MessengerChannel AddClient()
        {
            var client = new MessengerChannel.InternalChannel();
            this.pendingClients.Enqueue(client.CreateRemote());
            this.clientReady.Set();
            return client;
        }
        public override async Task ListenAsync()
        {
            while (true)
            {
                while (this.pendingClients.TryDequeue(out var channel))
                    this.ClientConnected(channel);

                await this.clientReady.WaitAsync().ConfigureAwait(false);
                // Resetting before the next drain means a client queued just before the reset is
                // still picked up by that drain.
                this.clientReady.Reset();
            }
        }
    }
}
