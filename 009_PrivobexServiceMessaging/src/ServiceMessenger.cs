using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.ServiceMessaging
{
    /// <summary>
    /// Provides an asynchronous in-process messaging endpoint that uses either named pipes or TCP.
    /// </summary>
    public abstract class ServiceMessenger : IServiceMessenger
    {
        /// <summary>
        /// Requests awaiting a reply, keyed by the id sent with them. Senders add and remove
        /// entries while receive threads complete them, so every access locks on this dictionary.
        /// </summary>
        private readonly Dictionary<Guid, TaskCompletionSource<object>> pendingResponses = new Dictionary<Guid, TaskCompletionSource<object>>();
        /// <summary>
        /// Replaced rather than changed on each add, so a receive in progress reads a consistent
        /// set of handlers without a lock.
        /// </summary>
        private ImmutableDictionary<Type, Delegate> handlers = ImmutableDictionary<Type, Delegate>.Empty;
        private volatile bool started;

        /// <summary>
        /// Only the nested classes can derive, so instances come only from the factory methods
        /// below.
        /// </summary>
        private ServiceMessenger()
        {
        }

        /// <summary>
        /// Creates a messenger-service that can send and receive messages.
        /// </summary>
        /// <param name="endpoint">
        /// Service messenger endpoint of the form "pipe://{name}" for a named pipe, or the form tcp://{address}:{port} for TCP.
        /// </param>
        /// <param name="getEncryptionKey">Callback function to get the encryption key that will be shared with clients.</param>
        /// <exception cref="ArgumentNullException">
        /// 	<para><paramref name="endpoint"/> is null.</para>
        /// 	<para>-or-</para>
        /// 	<para><paramref name="getEncryptionKey"/> is null.</para>
        /// </exception>
        /// <exception cref="ArgumentException">
        /// 	<para><paramref name="endpoint"/> is an invalid value.</para>
        /// </exception>
        public static ServiceMessenger CreateServer(string endpoint, Func<EncryptionKey> getEncryptionKey)
        {
            // An empty endpoint is reported the same way as a null one.
            if (string.IsNullOrEmpty(endpoint))
                throw new ArgumentNullException(nameof(endpoint));
            if (getEncryptionKey == null)
                throw new ArgumentNullException(nameof(getEncryptionKey));

            if (endpoint.StartsWith("pipe://"))
            {
                var pipeName = endpoint.Substring("pipe://".Length);
                if (string.IsNullOrEmpty(pipeName))
                    throw new ArgumentException("Invalid pipe name.");

                return new ServiceMessengerService(new PipeMessengerListener(pipeName, getEncryptionKey));
            }

            if (endpoint.StartsWith("tcp://"))
            {
                var parts = endpoint.Substring("tcp://".Length).Split(new[] { ':' }, 2);
                if (parts.Length != 2 || !int.TryParse(parts[1], out int port))
                    throw new ArgumentException("Invalid TCP port specification.");

                return new ServiceMessengerService(new TcpMessengerListener(port, getEncryptionKey));
            }

            throw new ArgumentException("Protocol not supported.");
        }
        /// <summary>
        /// Creates a messenger-service-client that can send and receive messages.
        /// </summary>
        /// <param name="endpoint">
        /// Service messenger endpoint of the form "pipe://{name}" for a named pipe, or the form tcp://{address}:{port} for TCP.
        /// </param>
        /// <param name="getEncryptionKey">Callback function to get the encryption key that will be shared with clients.</param>
        /// <exception cref="ArgumentNullException">
        /// 	<para><paramref name="endpoint"/> is null.</para>
        /// 	<para>-or-</para>
        /// 	<para><paramref name="getEncryptionKey"/> is null.</para>
        /// </exception>
        /// <exception cref="ArgumentException">
        /// 	<para><paramref name="endpoint"/> is an invalid value.</para>
        /// </exception>
        public static ServiceMessenger CreateClient(string endpoint, Func<EncryptionKey> getEncryptionKey)
        {
            if (string.IsNullOrEmpty(endpoint))
                throw new ArgumentNullException(nameof(endpoint));
            if (getEncryptionKey == null)
                throw new ArgumentNullException(nameof(getEncryptionKey));

            if (endpoint.StartsWith("pipe://"))
            {
                var pipeName = endpoint.Substring("pipe://".Length);
                if (string.IsNullOrEmpty(pipeName))
                    throw new ArgumentException("Invalid pipe name.");

                // Connecting is deferred to the client, and every connect attempt opens a new pipe
                // connection.
                return new ServiceMessengerClient(() => MessengerChannel.ConnectPipeAsync(pipeName), () => getEncryptionKey());
            }

            if (endpoint.StartsWith("tcp://"))
            {
                // Only the first colon separates the parts, so an address that itself contains
                // colons leaves a port string that fails to parse.
                var parts = endpoint.Substring("tcp://".Length).Split(new[] { ':' }, 2);
                if (parts.Length != 2 || !int.TryParse(parts[1], out int port))
                    throw new ArgumentException("Invalid TCP/IP address specification.");

                return new ServiceMessengerClient(() => MessengerChannel.ConnectTcpAsync(parts[0], port), () => getEncryptionKey());
            }

            throw new ArgumentException("Protocol not supported.");
        }

        /// <summary>
        /// Creates a messenger that can run in the same process as its client.
        /// </summary>
        /// <returns>The server to use when communicating with the clients created with CreateInternalClient.</returns>
        public static ServiceMessenger CreateInternalServer() => new ServiceMessengerService(new InternalMessengerListener());
        /// <summary>
        /// Creates a messenger that can run in the same process as its client.
        /// </summary>
        /// <param name="server">The server instance to retrieve the message channel for this instance.</param>
        /// <returns>The internal client.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="server"/> is null.</exception>
        /// <exception cref="ArgumentException">The server was not created with the CreateInternalServer method.</exception>
        public static ServiceMessenger CreateInternalClient(ServiceMessenger server)
        {
            if (server == null)
                throw new ArgumentNullException(nameof(server));

            if ((server as ServiceMessengerService)?.Listener is not InternalMessengerListener listener)
                throw new ArgumentException("An internal client must reference a messenger instance created with the CreateInternalServer method.");

            // The channel is created once, now. Every connect attempt of this client returns that
            // same channel, and no key callback is passed.
            var channel = listener.AddClient();
            return new ServiceMessengerClient(() => Task.FromResult(channel), null);
        }

        /// <summary>
        /// Adds a handler for incoming messages of a given type.
        /// </summary>
        /// <typeparam name="TMessage">The type of message to handle.</typeparam>
        /// <param name="handler">A function to invoke when receiving a message of this type.</param>
        public void AddHandler<TMessage>(Action<TMessage> handler) where TMessage : ServiceMessage, new()
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            // One handler per message type, and a later call replaces an earlier one. Lookup uses
            // the exact runtime type, so a handler for a base type is not used for derived
            // messages.
            this.handlers = this.handlers.SetItem(typeof(TMessage), handler);
        }

        /// <summary>
        /// Adds a handler for incoming messages of a given type.
        /// </summary>
        /// <typeparam name="TMessage">The type of message to handle.</typeparam>
        /// <typeparam name="TResponse">The response type.</typeparam>
        /// <param name="handler">A function to invoke when receiving a message of this type.</param>
        public void AddHandler<TMessage, TResponse>(Func<TMessage, TResponse> handler) where TMessage : ServiceMessage, new()
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            this.handlers = this.handlers.SetItem(typeof(TMessage), handler);
        }

        /// <summary>
        /// Initiates listening or authentication.
        /// </summary>
        public abstract void Start();

        /// <summary>
        /// Sends a message with no response.
        /// </summary>
        /// <param name="message">Message to send.</param>
        public void SendMessage(ServiceMessage message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            // Guid.Empty marks the message as needing no reply, so the receiver sends none back.
            // Send failures never reach the caller.
            _ = Task.Run(() => this.SendMessageInternalAsync(Guid.Empty, Serialize(message), default));
        }
        /// <summary>
        /// Sends a message and waits for a response.
        /// </summary>
        /// <param name="message">Message to send.</param>
        /// <returns>The response to the message sent from the server.</returns>
        /// <remarks>
        /// <para>Synchronous messages are useful when the client wants to send off a message and wait for a response
        /// before continuing. This way, the client can coordinate actions with the server process. For example, if
        /// the client sends a request for a resource, then the server can respond with the resource and the client
        /// can act on it.</para>
        /// <para>This method is equivalent to calling <see cref="SendMessageWithResponseAsync(ServiceMessage)"/>.<see cref="Task{T}.Result"/>.</para>
        /// </remarks>
        /// <exception cref="ArgumentNullException"><paramref name="message"/> is null.</exception>
        /// <exception cref="TimeoutException">Timed out while communicating with the server.</exception>
        public object SendMessageWithResponse(ServiceMessage message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            // Running on the thread pool keeps the inner awaits off the caller's synchronization
            // context, so blocking here does not deadlock a UI thread. GetResult rethrows the
            // original exception rather than an AggregateException.
            return Task.Run(() => this.SendMessageWithResponseAsync(message)).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Sends a message and waits for a response.
        /// </summary>
        /// <param name="message">Message to send.</param>
        /// <returns>
        /// Task that when completed contains the response to the message sent from the server.
        /// </returns>
        /// <exception cref="ArgumentNullException"><paramref name="message"/> is null.</exception>
        /// <exception cref="OperationCanceledException">Timed out while communicating with the server.</exception>
        /// <remarks>
        /// <para>Synchronous messages are useful when the client wants to send off a message and wait for a response
        /// before continuing. This way, the client can coordinate actions with the server process. For example, if
        /// the client sends a request for a resource, then the server can respond with the resource and the client
        /// can act on it.</para>
        /// <para>This overload is equivalent to calling <see cref="SendMessageWithResponseAsync(ServiceMessage, CancellationToken)"/>
        /// with a cancellation token that is canceled after 5 seconds.</para>
        /// </remarks>
        public async Task<object> SendMessageWithResponseAsync(ServiceMessage message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            // The 5000 ms limit covers both sending and waiting for the reply.
            using (var cts = new CancellationTokenSource(5000))
            {
                return await this.SendMessageWithResponseAsync(message, cts.Token).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Sends a message and waits for a response.
        /// </summary>
        /// <param name="message">Message to send.</param>
        /// <param name="cancellationToken">Cancellation token that when canceled will cancel waiting for the response.</param>
        /// <returns>
        /// Task that when completed contains the response to the message sent from the server.
        /// </returns>
        /// <exception cref="ArgumentNullException"><paramref name="message"/> is null.</exception>
        /// <exception cref="OperationCanceledException">Operation was canceled.</exception>
        /// <remarks>
        /// <para>Synchronous messages are useful when the client wants to send off a message and wait for a response
        /// before continuing. This way, the client can coordinate actions with the server process. For example, if
        /// the client sends a request for a resource, then the server can respond with the resource and the client
        /// can act on it.</para>
        /// </remarks>
        public async Task<object> SendMessageWithResponseAsync(ServiceMessage message, CancellationToken cancellationToken)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            var id = Guid.NewGuid();
            try
            {
                // Registered before sending, so a reply that arrives before the await below is
                // still matched.
                var tcs = new TaskCompletionSource<object>();
                lock (this.pendingResponses)
                    this.pendingResponses.Add(id, tcs);
                await this.SendMessageInternalAsync(id, Serialize(message), cancellationToken).ConfigureAwait(false);
                // Cancellation only stops this wait. The remote handler may still run and reply,
                // and that reply is then dropped.
                return await tcs.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Runs on every path. After a normal reply the entry is already gone, and removing
                // a missing key does nothing.
                lock (this.pendingResponses)
                    this.pendingResponses.Remove(id);
            }
        }
        public void Dispose() => this.Dispose(true);

        private protected abstract Task SendMessageInternalAsync(Guid id, byte[] data, CancellationToken cancellationToken);
        private protected virtual void Dispose(bool disposing) => this.started = false;

        /// <summary>
        /// Dispatches one received payload. A MessageResponseContainer completes a pending request;
        /// anything else goes to the handler registered for its type.
        /// </summary>
        private void HandleDataReceived(object sender, DataReceivedEventArgs e)
        {
            var request = Deserialize(e.Data);
            MessageResponseContainer? response = request as MessageResponseContainer;

            if (response != null)
            {
                // receiving a response to a request made earlier
                lock (this.pendingResponses)
                {
                    // An id with no entry, such as a request that already timed out or was
                    // canceled, causes the reply to be discarded.
                    if (this.pendingResponses.TryGetValue(e.Id, out var tcs))
                    {
                        // Completing on another task keeps the waiting caller's continuation from
                        // running inline while this lock is held on the receive thread.
                        if (response.Exception != null)
                            _ = Task.Factory.StartNew(() => tcs.SetException(response.Exception));
                        else
                            _ = Task.Factory.StartNew(() => tcs.SetResult(response.Response));
                        this.pendingResponses.Remove(e.Id);
                    }
                }
            }
            else
            {
                // receiving a request
                this.handlers.TryGetValue(request.GetType(), out var handler);
                if (handler != null)
                {
                    try
                    {
                        // An Action handler returns nothing, so its response is null.
                        response = new(handler.DynamicInvoke(request), null);
                    }
                    catch (Exception ex)
                    {
                        // DynamicInvoke wraps the handler's exception, so it is unwrapped and the
                        // sender sees the handler's own exception.
                        response = new(null, (ex as System.Reflection.TargetInvocationException)?.InnerException ?? ex);
                    }
                }
                else
                {
                    response = new(null, new InvalidOperationException("No handler is mapped to the " + request.GetType().FullName + " type."));
                }

                // Messages sent with SendMessage carry Guid.Empty. Their response, including any
                // handler exception or missing-handler error, is not sent.
                if (e.Id != Guid.Empty)
                {
                    // The reply goes out on its own task so the receive path is not blocked. It
                    // reuses the request id so the sender can match it.
                    _ = Task.Run(() => this.SendMessageInternalAsync(e.Id, Serialize(response), default));
                }
            }
        }

        private static byte[] Serialize(object message) => SlimBinaryFormatter.SerializeToByteArray(message);
        private static object Deserialize(byte[] data) => SlimBinaryFormatter.DeserializeFromByteArray(data);

        private sealed class ServiceMessengerService : ServiceMessenger
        {
            /// <summary>
            /// Allows one send at a time through the listener, so replies and outgoing messages are
            /// not written concurrently.
            /// </summary>
            private readonly SemaphoreSlim listenerLock = new(1, 1);
            private bool disposed;

            public ServiceMessengerService(MessengerListener listener)
            {
                this.Listener = listener;
                // Subscribed before Start, so data arriving as soon as listening begins is
                // handled.
                this.Listener.DataReceived += this.HandleDataReceived;
            }

            public MessengerListener Listener { get; }

            public override void Start()
            {
                if (!this.started)
                {
                    this.started = true;
                    _ = Task.Run(this.Listener.ListenAsync);
                }
            }

            private protected override async Task SendMessageInternalAsync(Guid id, byte[] data, CancellationToken cancellationToken)
            {
                await this.listenerLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    await this.Listener.SendMessageAsync(id, data).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Failures are logged and not rethrown. A caller of
                    // SendMessageWithResponseAsync then waits until its token cancels.
                    Logger.Log(MessageLevel.Error, "Send message failure: " + ex.Message, "Service Messenger", ex.ToString(), ex);
                }
                finally
                {
                    this.listenerLock.Release();
                }
            }
            private protected override void Dispose(bool disposing)
            {
                if (!this.disposed)
                {
                    if (disposing)
                    {
                        this.Listener?.Dispose();
                        this.listenerLock.Dispose();
                    }
                    this.disposed = true;
                }
                // The base resets the started flag even on a repeated call.
                base.Dispose(disposing);
            }
        }

        private sealed class ServiceMessengerClient : ServiceMessenger
        {
            private readonly SemaphoreSlim clientLock = new(1, 1);
            private readonly Func<Task<MessengerChannel>> connect;
            /// <summary>
            /// Null for internal clients, which connect without a key.
            /// </summary>
            private readonly Func<EncryptionKey?> getKey;
            private MessengerClient? client;
            private bool disposed;

            public ServiceMessengerClient(Func<Task<MessengerChannel>> connect, Func<EncryptionKey?> getKey)
            {
                this.connect = connect;
                this.getKey = getKey;
            }

            public override void Start()
            {
                if (!this.started)
                {
                    this.started = true;
                    // Connection failures here are only logged. The next send tries to connect
                    // again.
                    _ = Task.Run(() => this.ConnectAsync(true));
                }
            }

            private async Task ConnectAsync(bool takeLock)
            {
                // Callers that already hold clientLock pass false, because SemaphoreSlim is not
                // reentrant and waiting again would deadlock.
                if (takeLock)
                    await this.clientLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    // a call made right after Start may have connected first
                    if (this.client != null)
                        return;

                    var channel = await this.connect().ConfigureAwait(false);
                    // A null channel leaves the client disconnected, and a send then throws
                    // InvalidOperationException.
                    if (channel == null)
                        return;

                    try
                    {
                        // The key is read again on every connect.
                        var client = this.client = new MessengerClient(channel, this.getKey?.Invoke()?.Data);
                        client.DataReceived += this.HandleDataReceived;
                        // a connection that the other end closed is given up, so that the next call connects again
                        client.Disconnected += (_, _) =>
                        {
                            // The field is cleared only if it still holds this client, so a late
                            // disconnect from an old connection does not discard a newer one.
                            if (Interlocked.CompareExchange(ref this.client, null, client) == client)
                                client.Dispose();
                        };
                        _ = Task.Run(() => client.ReadIncomingMessagesAsync(default));
                    }
                    catch
                    {
                        // The channel is closed if setup fails partway. The error then reaches the
                        // outer catch and is logged.
                        channel?.Dispose();
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(MessageLevel.Debug, "Start messenger failure: " + ex.Message, "Service Messenger", ex.ToString(), ex);
                    // Leaving the field null makes the next send try to connect again.
                    this.client = null;
                }
                finally
                {
                    if (takeLock)
                        this.clientLock.Release();
                }
            }
            private protected override async Task SendMessageInternalAsync(Guid id, byte[] data, CancellationToken cancellationToken)
            {
                // A failed send discards the connection and retries once on a fresh one. A second
                // failure is rethrown to the caller.
                var retried = false;
                await this.clientLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    while (true)
                    {
                        if (this.client == null)
                        {
                            Logger.Log(MessageLevel.Debug, "Messenger not connected; attempting to connect...", "Service Messenger");
                            await this.ConnectAsync(false).ConfigureAwait(false);
                        }
                        // Reached when the connect attempt above failed or returned no channel.
                        if (this.client == null)
                            throw new InvalidOperationException("Could not connect to remote messenger.");

                        try
                        {
                            await this.client.SendMessageAsync(id, data, cancellationToken).ConfigureAwait(false);
                            break;
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(MessageLevel.Debug, "Send message failure: " + ex.Message, "Service Messenger", ex.ToString(), ex);
                            this.client?.Dispose();
                            this.client = null;
                            if (!retried)
                            {
                                retried = true;
                                continue;
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                }
                finally
                {
                    this.clientLock.Release();
                }
            }
            private protected override void Dispose(bool disposing)
            {
                if (!this.disposed)
                {
                    if (disposing)
                    {
                        this.client?.Dispose();
                        this.clientLock.Dispose();
                    }
                    this.disposed = true;
                }
                base.Dispose(disposing);
            }
        }
    }
}
