using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;

namespace Privobex.ServiceMessaging
{
    /// <summary>
    /// Provides an asynchronous in-process messaging endpoint that uses either named pipes or TCP.
    /// </summary>
    public interface IServiceMessenger : IDisposable
    {
        /// <summary>
        /// Adds a handler for incoming messages of a given type.
        /// </summary>
        /// <typeparam name="TMessage">The type of message to handle.</typeparam>
        /// <param name="handler">A function to invoke when receiving a message of this type.</param>
        void AddHandler<TMessage>(Action<TMessage> handler)
            where TMessage : ServiceMessage, new();
        /// <summary>
        /// Adds a handler for incoming messages of a given type.
        /// </summary>
        /// <typeparam name="TMessage">The type of message to handle.</typeparam>
        /// <typeparam name="TResponse">The response type.</typeparam>
        /// <param name="handler">A function to invoke when receiving a message of this type.</param>
        void AddHandler<TMessage, TResponse>(Func<TMessage, TResponse> handler)
            where TMessage : ServiceMessage, new();
        /// <summary>
        /// Initiates listening or authentication.
        /// </summary>
        void Start();
        /// <summary>
        /// Sends a message without waiting for, or receiving, any response.
        /// </summary>
        void SendMessage(ServiceMessage message);
        /// <summary>
        /// Sends a message and blocks until the response arrives.
        /// </summary>
        object SendMessageWithResponse(ServiceMessage message);
        /// <summary>
        /// Sends a message and completes with the response.
        /// </summary>
        Task<object> SendMessageWithResponseAsync(ServiceMessage message);
        /// <summary>
        /// Sends a message and completes with the response, or is canceled by the token.
        /// </summary>
        Task<object> SendMessageWithResponseAsync(ServiceMessage message, CancellationToken cancellationToken);
    }
}
