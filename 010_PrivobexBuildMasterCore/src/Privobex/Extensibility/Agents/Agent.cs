using System;
using System.Threading.Tasks;

namespace Privobex.Extensibility.Agents
{
    /// <summary>
    /// How a server is reached: the services (file operations, processes…) it offers. Every request for a service
    /// is announced by <see cref="ServiceRequested"/>, so a caller learns when an operation first uses the agent.
    /// </summary>
    public abstract class Agent : IDisposable
    {
        private bool disposed;

        /// <summary>Raised before a service is looked up.</summary>
        public event EventHandler<ServiceRequestedEventArgs> ServiceRequested;

        /// <summary>The service of type <typeparamref name="TService"/>; throws when the agent does not offer it.</summary>
        public TService GetService<TService>() where TService : class
            => this.TryGetService<TService>() ?? throw new NotSupportedException($"The agent does not provide {typeof(TService).Name}.");
        /// <summary>The service of type <typeparamref name="TService"/>, or null when the agent does not offer it.</summary>
        public TService TryGetService<TService>() where TService : class
        {
            ObjectDisposedException.ThrowIf(this.disposed, this);
            this.ServiceRequested?.Invoke(this, new ServiceRequestedEventArgs(typeof(TService)));
            return this.GetAgentServiceInternal(typeof(TService)) as TService;
        }
        public Task<TService> GetServiceAsync<TService>() where TService : class => Task.Run(this.GetService<TService>);

        public void Dispose()
        {
            if (!this.disposed)
            {
                this.Dispose(true);
                this.disposed = true;
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>The service of this type, or null when the agent does not offer it.</summary>
        protected abstract object GetAgentServiceInternal(Type service);

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>The service that was asked of an agent.</summary>
    public sealed class ServiceRequestedEventArgs(Type serviceType) : EventArgs
    {
        public Type ServiceType { get; } = serviceType;
    }
}
