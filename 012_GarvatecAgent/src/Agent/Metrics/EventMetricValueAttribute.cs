using System;

namespace Garvatec.Agent.Metrics
{
    /// <summary>
    /// Marks a property or field of an event metric class as one of the metric's values.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Method)]
    public sealed class EventMetricValueAttribute : Attribute
    {
        public EventMetricValueAttribute(string name, SummaryFunction summaryFunction, string unitCaption = null)
        {
            Name = name;
            SummaryFunction = summaryFunction;
            UnitCaption = unitCaption;
        }

        public string Name { get; private set; }
        public SummaryFunction SummaryFunction { get; private set; }
        public string UnitCaption { get; private set; }
        public string Caption { get; set; }
    }
}
