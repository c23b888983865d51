using System.Collections.Generic;

namespace Garvatec.Monitor
{
    /// <summary>
    /// Metric definitions by key. Callers lock Lock around a look-up and the add that follows it.
    /// </summary>
    public sealed class MetricDefinitionCollection : IMetricDefinitionCollection
    {
        private readonly Dictionary<string, IMetricDefinition> m_Definitions = new Dictionary<string, IMetricDefinition>();

        public object Lock { get; } = new object();

        public bool TryGetValue(string key, out IMetricDefinition definition)
        {
            lock (Lock)
            {
                return m_Definitions.TryGetValue(key, out definition);
            }
        }

        /// <summary>
        /// Adds a definition, replacing one with the same key.
        /// </summary>
        internal void Add(IMetricDefinition definition)
        {
            lock (Lock)
            {
                m_Definitions[definition.Key] = definition;
            }
        }
    }
}
