/*
 * Keeps one service-messenger client per live cluster node read from the database and routes
 * messages to a given node, to the primary node, or to every node. Start sets a timer that calls
 * UpdateAsync right away and then every five minutes. Each update compares the live node list with
 * the current connections, disposes clients for nodes that are gone, and creates clients for new
 * nodes. The whole dictionary is swapped at once, so senders read a consistent snapshot without
 * taking the lock. Handlers added through AddHandler are stored and attached both to existing
 * clients and to every client created later.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Messaging;
using Privobex.Diagnostics;
using Privobex.ServiceMessaging;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication
{
    internal sealed class AggregateServiceMessengerClient : IServiceMessenger, IDisposable
    {
        /// <summary>
        /// Lets only one UpdateAsync run at a time, whether it comes from a timer tick or a direct
        /// call.
        /// </summary>
        private readonly SemaphoreSlim updateLock = new(1, 1);
        /// <summary>
        /// Replaced as a whole and never changed in place. A null value means the node is known but
        /// has no usable endpoint, so ContainsKey still counts it and no new attempt is made until
        /// the node leaves the live list or a forced update clears everything.
        /// </summary>
        private volatile ImmutableDictionary<int, ServiceMessenger?> connections = ImmutableDictionary<int, ServiceMessenger?>.Empty;
        /// <summary>
        /// Kept so that clients created by later updates get the same handlers as the clients that
        /// existed when each handler was added.
        /// </summary>
        private ImmutableList<Delegate> handlers = ImmutableList<Delegate>.Empty;
        /// <summary>
        /// Stays -1 until an update sees a live node marked primary. It is reassigned on every
        /// successful update, so it goes back to -1 if no primary is live.
        /// </summary>
        private volatile int primaryNodeId = -1;
        private Timer? updateTimer;
        private bool disposed;

        public void AddHandler<TMessage>(Action<TMessage?> handler)
            where TMessage : ServiceMessage, new()
        {
            this.AddHandlerInternal(handler);
        }

        public void AddHandler<TMessage, TResponse>(Func<TMessage?, TResponse> handler)
            where TMessage : ServiceMessage, new()
        {
            this.AddHandlerInternal(handler);
        }

        public void Start()
        {
            // Due time zero means the first connection list is built at once on a timer thread,
            // not inside Start.
            this.updateTimer = new Timer(this.UpdateConnectionListAsync, null, TimeSpan.Zero, TimeSpan.FromMinutes(5));
        }

        public void SendMessage(int nodeId, ServiceMessage message)
        {
            // Both an unknown node and a node whose client could not be created end up here.
            if (!this.connections.TryGetValue(nodeId, out var connection) || connection == null)
                throw new ArgumentException($"No connection established with cluster node (ID={nodeId}).");

            connection.SendMessage(message);
        }

        public object? SendMessageWithResponse(int nodeId, ServiceMessage message)
        {
            if (!this.connections.TryGetValue(nodeId, out var connection) || connection == null)
                throw new ArgumentException($"No connection established with cluster node (ID={nodeId}).");

            return connection.SendMessageWithResponse(message);
        }

        public Task<object?> SendMessageWithResponseAsync(int nodeId, ServiceMessage message)
        {
            if (!this.connections.TryGetValue(nodeId, out var connection) || connection == null)
                throw new ArgumentException($"No connection established with cluster node (ID={nodeId}).");

            return connection.SendMessageWithResponseAsync(message);
        }

        public Task<object?> SendMessageWithResponseAsync(int nodeId, ServiceMessage message, CancellationToken cancellationToken)
        {
            if (!this.connections.TryGetValue(nodeId, out var connection) || connection == null)
                throw new ArgumentException($"No connection established with cluster node (ID={nodeId}).");

            return connection.SendMessageWithResponseAsync(message, cancellationToken);
        }

        public Task<object?> SendMessageWithResponseAsync(ServiceMessage message, CancellationToken cancellationToken)
        {
            return SendMessageWithResponseAsync(this.GetPrimaryNodeId(), message, cancellationToken);
        }

        public Task<object?> SendMessageWithResponseAsync(ServiceMessage message)
        {
            return SendMessageWithResponseAsync(this.GetPrimaryNodeId(), message);
        }

        public object? SendMessageWithResponse(ServiceMessage message)
        {
            return this.SendMessageWithResponse(this.GetPrimaryNodeId(), message);
        }

        public void SendMessage(ServiceMessage message)
        {
            this.SendMessage(this.GetPrimaryNodeId(), message);
        }

        public async Task<IEnumerable<object?>> SendMessageToAllWithResponseAsync(ServiceMessage message)
        {
            // Default ten-second limit for the whole broadcast. Each slow node gets null rather
            // than stalling the result.
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                return await this.SendMessageToAllWithResponseAsync(message, cts.Token).ConfigureAwait(false);
            }
            finally
            {
                cts?.Dispose();
            }
        }

        public async Task<IEnumerable<object?>> SendMessageToAllWithResponseAsync(ServiceMessage message, CancellationToken cancellationToken)
        {
            var tasks = new List<Task<object?>>();

            // Iterates the snapshot taken at this moment, so connections added by a concurrent
            // update are not included.
            foreach (var client in this.connections.Values)
            {
                if (client == null)
                    continue;

                // Every failure, including a cancellation from the token, becomes a null result.
                // One failing node therefore never faults WhenAll, and the result has one entry
                // per non-null client.
                tasks.Add(Task.Run<object?>(async () =>
                {
                    try
                    {
                        return await client.SendMessageWithResponseAsync(message, cancellationToken).ConfigureAwait(false);
                    }
                    catch
                    {
                        return null;
                    }
                }));
            }

            return await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        public async Task UpdateAsync(bool force = false)
        {
            await this.updateLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var connected = (await DB.ClusterNodes_GetNodesAsync("S").ConfigureAwait(false))
                    .Where(n => n.Live_Indicator)
                    .ToList();

                // A forced update drops all clients, so UpdateNeeded then treats every live node
                // as new and reconnects to each one.
                if (force)
                {
                    foreach (var connection in this.connections.Values)
                        connection?.Dispose();
                    this.connections = ImmutableDictionary<int, ServiceMessenger?>.Empty;
                }

                if (this.UpdateNeeded(connected, out var newNodes, out var deletedNodes, out int primaryId))
                {
                    var updatedConnections = this.connections.ToBuilder();

                    // A dispose failure is ignored so that the node is still removed and the
                    // remaining nodes are processed.
                    if (deletedNodes != null)
                    {
                        foreach (var nodeId in deletedNodes)
                        {
                            try
                            {
                                updatedConnections[nodeId]?.Dispose();
                            }
                            catch
                            {
                            }
                            updatedConnections.Remove(nodeId);
                        }
                    }

                    try
                    {
                        if (newNodes != null)
                        {
                            foreach (var node in newNodes)
                            {
                                updatedConnections.Add(node.ClusterNode_Id, this.TryCreateClient(node));
                            }
                        }
                    }
                    finally
                    {
                        // Published even when a new client throws, so the clients made before it
                        // are kept and later disposed with the rest.
                        this.connections = updatedConnections.ToImmutable();
                    }
                }

                // Set even when the connection set did not change. This keeps the primary in step
                // with the database without reconnecting.
                this.primaryNodeId = primaryId;
            }
            catch (Exception ex)
            {
                // Errors are logged rather than thrown, because timer callbacks discard the
                // returned task. connections and primaryNodeId keep their previous values.
                Logger.Log(MessageLevel.Error, "Unable to update cluster node list for service messenger.", "Service Messenger", ex.ToString(), ex);
            }
            finally
            {
                this.updateLock.Release();
            }
        }

        public void Dispose()
        {
            if (!this.disposed)
            {
                this.updateTimer?.Dispose();
                this.updateTimer = null;

                foreach (var connection in this.connections.Values)
                {
                    connection?.Dispose();
                }
                // Handlers are kept. Only the clients and the timer are released.
                this.connections = ImmutableDictionary<int, ServiceMessenger?>.Empty;

                this.disposed = true;
            }
        }

        /// <summary>
        /// Matches on generic arity. Action&lt;TMessage?&gt; has one type argument, so it selects
        /// AddHandler&lt;TMessage&gt;; Func&lt;TMessage?, TResponse&gt; has two, so it selects
        /// AddHandler&lt;TMessage, TResponse&gt;.
        /// </summary>
        private static void AddHandlerToClient(ServiceMessenger client, Delegate handler)
        {
            // generic methods cannot easily be called; use reflection to find the "right" method to use
            var addHandler = typeof(ServiceMessenger).GetMethods()
                .First(m => m.Name == nameof(ServiceMessenger.AddHandler) && m.GetGenericArguments().Length == handler.GetType().GetGenericArguments().Length);

            addHandler = addHandler.MakeGenericMethod(handler.GetType().GetGenericArguments());
            addHandler.Invoke(client, new object[] { handler });
        }

        private static string? GetEndpoint(ClusterNodes_Extended node)
        {
            string? endpoint = node.GetMessengerEndpoint(false);
            if (string.IsNullOrWhiteSpace(endpoint))
                Logger.Log(MessageLevel.Error, $"Cannot determine endpoint for service messenger connection with {node.Node_Name} (ID={node.ClusterNode_Id}).", "Service Messenger");

            return endpoint;
        }

        private void AddHandlerInternal(Delegate handler)
        {
            this.handlers = this.handlers.Add(handler);

            foreach (var connection in this.connections.Values)
            {
                if (connection != null)
                    AddHandlerToClient(connection, handler);
            }
        }

        private int GetPrimaryNodeId()
        {
            if (this.primaryNodeId < 0)
                throw new InvalidOperationException("No primary service node has been registered.");

            return this.primaryNodeId;
        }

        private void UpdateConnectionListAsync(object? state)
        {
            // Fire-and-forget. UpdateAsync catches and logs its own exceptions.
            _ = this.UpdateAsync();
        }

        /// <summary>
        /// Example: connections {1, 2} and live nodes {2, 3} give newNodes [3] and deletedNodes
        /// [1], and the method returns true. If several nodes are marked primary, the last one in
        /// the list wins.
        /// </summary>
        private bool UpdateNeeded(List<ClusterNodes_Extended> nodes, out List<ClusterNodes_Extended>? newNodes, out List<int>? deletedNodes, out int primaryId)
        {
            newNodes = null;
            deletedNodes = null;
            primaryId = -1;

            foreach (var node in nodes)
            {
                if (!this.connections.ContainsKey(node.ClusterNode_Id))
                {
                    newNodes ??= new List<ClusterNodes_Extended>();
                    newNodes.Add(node);
                }

                if (node.Primary_Indicator)
                    primaryId = node.ClusterNode_Id;
            }

            foreach (var nodeId in this.connections.Keys)
            {
                if (!nodes.Any(n => n.ClusterNode_Id == nodeId))
                {
                    deletedNodes ??= new List<int>();
                    deletedNodes.Add(nodeId);
                }
            }

            return newNodes != null || deletedNodes != null;
        }

        private ServiceMessenger? TryCreateClient(ClusterNodes_Extended node)
        {
            var endpoint = GetEndpoint(node);
            if (!string.IsNullOrWhiteSpace(endpoint))
            {
                Logger.Log(MessageLevel.Debug, $"Establishing service messenger connection with {node.Node_Name} (ID={node.ClusterNode_Id}) at {endpoint}.", "Service Messenger");
                // Handlers are attached before Start so that no message arrives before its handler
                // is registered.
                var client = ServiceMessenger.CreateClient(endpoint, MessengerConfig.GetKey);

                foreach (var handler in this.handlers)
                {
                    AddHandlerToClient(client, handler);
                }

                client.Start();

                return client;
            }
            // The error was already logged by GetEndpoint, and the caller stores this null for the
            // node.
            return null;
        }
    }
}
