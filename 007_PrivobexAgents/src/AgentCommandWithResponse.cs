/*
 * Base class for commands that return a typed result. GetResponseAsync computes the result. The
 * dispatcher calls the interface ExecuteAsync to serialize it into the reply stream, and
 * DeserializeResponse reads it back on the caller's side.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Privobex.Agents
{
    internal abstract class AgentCommand<TResponse> : AgentCommand, IAgentCommandWithResponse
    {
        /// <summary>
        /// Sealed so that, when there is no reply stream, the result is still computed and then
        /// discarded.
        /// </summary>
        public sealed override Task ExecuteAsync() => this.GetResponseAsync();

        async Task IAgentCommandWithResponse.ExecuteAsync(Stream responseStream)
        {
            var response = await this.GetResponseAsync().ConfigureAwait(false);
            // Only serialization failures are wrapped as SerializationError. Exceptions from
            // GetResponseAsync propagate unchanged to the dispatcher.
            try
            {
                this.SerializeResponse(responseStream, response);
            }
            catch (Exception ex)
            {
                throw new AgentConnectionException(AgentConnectionError.SerializationError, ex);
            }
        }
        object IAgentCommandWithResponse.DeserializeResponse(Stream stream) => this.DeserializeResponse(stream);

        public abstract void SerializeResponse(Stream stream, TResponse result);
        public abstract TResponse DeserializeResponse(Stream stream);
        public abstract Task<TResponse> GetResponseAsync();
    }
}
