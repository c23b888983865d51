/*
 * Keeps a single connection per agent, made lazily under a one-slot semaphore and released on
 * dispose. Service requests wait for that connection and then ask it for the service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// An agent on another machine: its services come through one <see cref="AgentConnection"/>, made by
    /// <see cref="AgentConnectionFactory"/> on first use and kept until the agent is disposed.
    /// </summary>
    public abstract class ConnectingAgent : BuildMasterAgent
    {
        private readonly SemaphoreSlim connectLock = new(1, 1);
        private AgentConnection connection;

        public async Task<AgentConnection> GetConnectionAsync(CancellationToken cancellationToken = default)
        {
            // Fast path with no lock once a connection exists.
            if (this.connection != null)
                return this.connection;

            await this.connectLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Checked again under the lock so that callers racing here create only one
                // connection. If CreateAsync throws, the field stays null and the next call tries
                // again.
                return this.connection ??= await AgentConnectionFactory.CreateAsync(this, true, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                this.connectLock.Release();
            }
        }

        protected override object GetAgentServiceInternal(Type service)
        {
            // Blocks the synchronous caller until the service arrives. The work runs on the thread
            // pool, so its awaits do not need the caller's context.
            return Task.Run(async () =>
            {
                var conn = await this.GetConnectionAsync().ConfigureAwait(false);
                return await conn.TryGetServiceAsync(service).ConfigureAwait(false);
            }).GetAwaiter().GetResult();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cleared so the disposed connection is not handed out again.
                this.connection?.Dispose();
                this.connection = null;
                this.connectLock.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
