using System;

namespace Garvatec.Agent.Metrics
{
    /// <summary>
    /// Marks a class whose objects are written as samples of one event metric.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public sealed class EventMetricAttribute : Attribute
    {
        public EventMetricAttribute(string namespaceName, string categoryName, string counterName)
        {
            NamespaceName = namespaceName;
            CategoryName = categoryName;
            CounterName = counterName;
        }

        public string NamespaceName { get; private set; }
        public string CategoryName { get; private set; }
        public string CounterName { get; private set; }
    }
}
