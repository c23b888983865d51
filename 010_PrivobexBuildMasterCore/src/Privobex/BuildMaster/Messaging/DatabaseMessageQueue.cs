using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Messaging
{
    /// <summary>
    /// Receives the service messages that other nodes of a high availability cluster leave for this
    /// node in NodeMessages: every few seconds it takes them (which deletes them) and hands each,
    /// oldest first, to the handler. Answers are not sent back this way.
    /// </summary>
    public sealed class DatabaseMessageQueue(int clusterNodeId, Func<object, Task<object>> handleMessage) : IDisposable
    {
        private static readonly TimeSpan pollInterval = TimeSpan.FromSeconds(5);
        private readonly CancellationTokenSource cancellation = new();
        private int started;

        public void StartListening()
        {
            if (Interlocked.Exchange(ref this.started, 1) == 0)
                _ = Task.Run(() => this.ListenAsync(this.cancellation.Token));
        }

        public void Dispose()
        {
            this.cancellation.Cancel();
            this.cancellation.Dispose();
        }

        private async Task ListenAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    await this.ReceiveAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Log(MessageLevel.Error, "Error reading node messages: " + ex.Message, nameof(DatabaseMessageQueue), ex.ToString(), ex);
                }

                try
                {
                    await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }

        /// <summary>Takes this node's messages and handles them in order; a message that fails is logged and the rest still run.</summary>
        internal async Task ReceiveAsync()
        {
            foreach (var row in await DB.NodeMessages_TakeMessagesAsync(clusterNodeId).ConfigureAwait(false))
            {
                try
                {
                    var message = row.Message_Bytes == null ? null : SlimBinaryFormatter.DeserializeFromByteArray(row.Message_Bytes);
                    if (message != null)
                        await handleMessage(message).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Log(MessageLevel.Error, $"Error handling node message {row.NodeMessage_Id}: {ex.Message}", nameof(DatabaseMessageQueue), ex.ToString(), ex);
                }
            }
        }
    }
}
