/*
 * Turns objects of attributed classes into event metric samples. The first Write for a type
 * reflects over it once and builds a cached Definition, which holds the metric key and one getter
 * per marked member and registers itself with the log. Each later Write calls every getter and
 * records the resulting name/value pairs with the current time. The cache is shared across threads
 * and keyed by runtime type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using Garvatec.Monitor;

namespace Garvatec.Agent.Metrics
{
    /// <summary>
    /// Writes objects of [EventMetric] classes as event metric samples of the running session.
    /// </summary>
    public static class EventMetric
    {
        /// <summary>
        /// The cache is keyed by GetType(), so a subclass gets its own Definition and does not
        /// reuse its base class's Definition.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Definition> s_Definitions = new ConcurrentDictionary<Type, Definition>();

        /// <summary>
        /// Records the [EventMetricValue] members of the object as one sample.
        /// </summary>
        public static void Write(object metricData)
        {
            if (metricData == null)
                throw new ArgumentNullException(nameof(metricData));

            Definition definition = s_Definitions.GetOrAdd(metricData.GetType(), type => new Definition(type));

            // Values keep the member order that reflection returned, which is the same order the V
            // definition lines were written in.
            List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>(definition.Values.Count);
            foreach (KeyValuePair<EventMetricValueAttribute, Func<object, object>> value in definition.Values)
                values.Add(new KeyValuePair<string, object>(value.Key.Name, value.Value(metricData)));

            Log.RecordEventSample(definition.Key, DateTimeOffset.Now, values);
        }

        private sealed class Definition : IMetricDefinition
        {
            public Definition(Type type)
            {
                EventMetricAttribute metric = type.GetCustomAttribute<EventMetricAttribute>();
                // A type without [EventMetric] throws on every Write. When the factory throws,
                // GetOrAdd stores nothing, so there is nothing cached to reuse.
                if (metric == null)
                    throw new ArgumentException("The type " + type.FullName + " has no EventMetric attribute.", nameof(type));

                Key = MetricDefinition.GetKey(metric.NamespaceName, metric.CategoryName, metric.CounterName);
                Values = new List<KeyValuePair<EventMetricValueAttribute, Func<object, object>>>();

                // Non-public instance members count, so private fields can be marked. Static
                // members are not included.
                const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                foreach (MemberInfo member in type.GetMembers(flags))
                {
                    EventMetricValueAttribute value = member.GetCustomAttribute<EventMetricValueAttribute>();
                    if (value == null)
                        continue;

                    if (member is PropertyInfo property)
                        Values.Add(new KeyValuePair<EventMetricValueAttribute, Func<object, object>>(value, o => property.GetValue(o, null)));
                    else if (member is FieldInfo field)
                        Values.Add(new KeyValuePair<EventMetricValueAttribute, Func<object, object>>(value, field.GetValue));
                    else if (member is MethodInfo method && method.GetParameters().Length == 0)
                        Values.Add(new KeyValuePair<EventMetricValueAttribute, Func<object, object>>(value, o => method.Invoke(o, null)));
                }

                // Registration happens here in the constructor, so the key is defined before the
                // first sample that uses it is recorded.
                Log.Metrics.Add(this);
                // One D line describes the metric. It is followed by one V line per value, giving
                // its name, summary function, unit and caption.
                Log.RecordDefinition(PlainText.Line("D", Key, "Event", metric.NamespaceName, metric.CategoryName, metric.CounterName));
                foreach (KeyValuePair<EventMetricValueAttribute, Func<object, object>> value in Values)
                    Log.RecordDefinition(PlainText.Line("V", Key, value.Key.Name, value.Key.SummaryFunction, value.Key.UnitCaption, value.Key.Caption));
            }

            public string Key { get; private set; }

            public List<KeyValuePair<EventMetricValueAttribute, Func<object, object>>> Values { get; private set; }
        }
    }
}
