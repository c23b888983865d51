using System;

namespace Garvatec.Monitor
{
    /// <summary>
    /// One instance of a sampled metric; its samples are written with Log.Write.
    /// </summary>
    public sealed class CustomSampledMetric
    {
        internal CustomSampledMetric(CustomSampledMetricDefinition definition, string instanceName)
        {
            Definition = definition;
            InstanceName = instanceName;
        }

        public CustomSampledMetricDefinition Definition { get; private set; }
        public string InstanceName { get; private set; }

        public MetricSample CreateSample(double value)
        {
            return new MetricSample { Key = Definition.Key, InstanceName = InstanceName, Timestamp = DateTimeOffset.Now, Value = value };
        }
    }
}
