using System;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// An open connection to a server's agent, made by <see cref="AgentConnectionFactory"/>; it hands out
    /// the services (file operations, processes, jobs…) that the agent offers.
    /// </summary>
    public abstract class AgentConnection : IDisposable
    {
        protected AgentConnection()
        {
        }

        /// <summary>Where the connection goes, for messages (such as host:port).</summary>
        public abstract string Endpoint { get; }

        /// <summary>The service of this type, or null when the connection does not offer it.</summary>
        public ValueTask<object> TryGetServiceAsync(Type serviceType)
        {
            ArgumentNullException.ThrowIfNull(serviceType);
            return this.TryGetServiceInternalAsync(serviceType);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract ValueTask<object> TryGetServiceInternalAsync(Type serviceType);
        protected abstract Task InitiateRestartAsync(TimeSpan gracePeriod, CancellationToken cancellationToken);
        protected abstract ValueTask<bool> IsFinishedRestartingAsync(CancellationToken cancellationToken);

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
