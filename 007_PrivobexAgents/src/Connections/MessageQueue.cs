using System;
using System.Threading.Channels;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.Agents.Connections
{
    /// <summary>Sends queued messages one at a time, in the order they were queued.</summary>
    internal sealed class MessageQueue
    {
        private readonly Channel<(int SessionId, int Code, byte[] Data)> queue = Channel.CreateUnbounded<(int, int, byte[])>(new UnboundedChannelOptions { SingleReader = true });
        private readonly Task sending;

        /// <param name="sendAsync">Writes one message (session id, code, data) to the connection.</param>
        public MessageQueue(Func<int, int, byte[], Task> sendAsync)
        {
            this.sending = Task.Run(async () =>
            {
                await foreach (var m in this.queue.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    try
                    {
                        await sendAsync(m.SessionId, m.Code, m.Data).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        this.queue.Writer.TryComplete(ex);
                        return;
                    }
                }
            });
        }

        /// <summary>Queues a message; false when the connection can no longer send.</summary>
        public bool Enqueue(int sessionId, int code, byte[] data) => this.queue.Writer.TryWrite((sessionId, code, data));
        public void Complete() => this.queue.Writer.TryComplete();
    }
}
