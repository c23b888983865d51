/*
 * Base class for messenger servers. Subclasses accept connections in ListenAsync and pass each
 * channel to ClientConnected. That wraps the channel in a MessengerClient with the current key,
 * starts its read loop and adds it to a shared list guarded by locking on the list. Messages from
 * any client are raised again as this listener's DataReceived, and SendMessageAsync sends one
 * message to every listed client. A client that disconnects or fails a send is removed and
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Diagnostics;

namespace Privobex.ServiceMessaging
{
    internal abstract class MessengerListener : IDisposable
    {
        private readonly Func<EncryptionKey> getKey;
        private readonly List<MessengerClient> clients = new List<MessengerClient>();

        protected MessengerListener(Func<EncryptionKey> getKey)
        {
            this.getKey = getKey;
        }

        public event EventHandler<DataReceivedEventArgs> DataReceived;

        public void Dispose() => this.Dispose(true);

        public abstract Task ListenAsync();

        public Task SendMessageAsync(Guid id, byte[] data)
        {
            var tasks = new List<Task>();

            lock (this.clients)
            {
                // Sending to a snapshot lets the failure path below remove clients from the list
                // while this loop is still running.
                foreach (var client in this.clients.ToArray())
                {
                    async Task sendAsync()
                    {
                        try
                        {
                            await client.SendMessageAsync(id, data, default).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(MessageLevel.Error, "Failure sending message: " + ex.Message, "Service Messenger", ex.ToString(), exception: ex);
                            try
                            {
                                // dispose of client to stop read message tasks
                                client.Dispose();
                            }
                            catch
                            {
                            }

                            lock (this.clients)
                                this.clients.Remove(client);
                        }
                    }

                    tasks.Add(sendAsync());
                }
            }

            return Task.WhenAll(tasks);
        }

        protected void ClientConnected(MessengerChannel channel)
        {
            // A null getter gives a null key, so the client uses unencrypted framing. The key is
            // read once per connection.
            var client = new MessengerClient(channel, this.getKey?.Invoke().Data);

            lock (this.clients)
            {
                client.Disconnected += this.Client_Disconnected;
                client.DataReceived += this.Client_DataReceived;
                this.clients.Add(client);
                // The read loop runs on its own until the client disconnects, and
                // Client_Disconnected then removes the client.
                Task.Run(() => client.ReadIncomingMessagesAsync(default));
            }
        }

        private void Client_DataReceived(object sender, DataReceivedEventArgs e) => this.DataReceived?.Invoke(this, e);
        private void Client_Disconnected(object sender, EventArgs e)
        {
            lock (this.clients)
                this.clients.Remove((MessengerClient)sender);

            // closes the connection, so that its other end connects again
            ((MessengerClient)sender).Dispose();
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
