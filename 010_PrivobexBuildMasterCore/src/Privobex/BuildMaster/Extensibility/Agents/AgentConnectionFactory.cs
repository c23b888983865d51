using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// Makes connections for the agent types whose connection makers the host registered at start-up
    /// (the service registers one for each remote agent type).
    /// </summary>
    public static class AgentConnectionFactory
    {
        private static readonly ConcurrentDictionary<Type, Func<BuildMasterAgent, bool, CancellationToken, ValueTask<AgentConnection>>> factories = new();

        /// <summary>
        /// Registers how to connect to agents of type <typeparamref name="TAgent"/>; a later registration
        /// for the same type replaces the earlier one.
        /// </summary>
        public static void Register<TAgent>(Func<TAgent, bool, CancellationToken, ValueTask<AgentConnection>> createAsync) where TAgent : BuildMasterAgent
        {
            ArgumentNullException.ThrowIfNull(createAsync);
            factories[typeof(TAgent)] = (agent, connect, cancellationToken) => createAsync((TAgent)agent, connect, cancellationToken);
        }

        /// <summary>
        /// A connection to <paramref name="agent"/>, opened when <paramref name="connect"/> is true. The maker
        /// registered for the agent's type is used, or else the one of its nearest base type.
        /// </summary>
        public static ValueTask<AgentConnection> CreateAsync(BuildMasterAgent agent, bool connect = true, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(agent);
            for (var type = agent.GetType(); type != null; type = type.BaseType)
            {
                if (factories.TryGetValue(type, out var create))
                    return create(agent, connect, cancellationToken);
            }

            throw new NotSupportedException($"No connection is registered for agents of type {agent.GetType().Name}.");
        }
    }
}
