using System.Collections.Generic;

namespace Garvatec.Monitor
{
    /// <summary>
    /// The instances of one sampled metric definition, by instance name (null for the default instance).
    /// </summary>
    public sealed class CustomSampledMetricCollection
    {
        private readonly CustomSampledMetricDefinition m_Definition;
        private readonly Dictionary<string, CustomSampledMetric> m_Metrics = new Dictionary<string, CustomSampledMetric>();

        internal CustomSampledMetricCollection(CustomSampledMetricDefinition definition)
        {
            m_Definition = definition;
        }

        public bool TryGetValue(string instanceName, out CustomSampledMetric metric)
        {
            lock (m_Metrics)
            {
                return m_Metrics.TryGetValue(instanceName ?? string.Empty, out metric);
            }
        }

        public CustomSampledMetric Add(string instanceName)
        {
            lock (m_Metrics)
            {
                CustomSampledMetric metric = new CustomSampledMetric(m_Definition, instanceName);
                m_Metrics.Add(instanceName ?? string.Empty, metric);
                return metric;
            }
        }
    }
}
