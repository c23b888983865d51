using System;
using System.Collections.Generic;

namespace Garvatec.Monitor
{
    /// <summary>
    /// One sample of a metric: a value for sampled metrics, named values for event metrics.
    /// </summary>
    public sealed class MetricSample
    {
        public MetricSample()
        {
            Values = new Dictionary<string, string>();
        }

        /// <summary>The key of the metric's definition.</summary>
        public string Key { get; set; }
        public string InstanceName { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public double Value { get; set; }
        public IDictionary<string, string> Values { get; private set; }
    }
}
