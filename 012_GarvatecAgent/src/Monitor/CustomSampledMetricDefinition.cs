namespace Garvatec.Monitor
{
    /// <summary>
    /// A sampled metric the application defines itself. Creating one registers it in Log.Metrics.
    /// </summary>
    public sealed class CustomSampledMetricDefinition : IMetricDefinition
    {
        public CustomSampledMetricDefinition(string metricsSystem, string categoryName, string counterName,
            MetricSampleType metricSampleType, string unitCaption, string description)
        {
            MetricsSystem = metricsSystem;
            CategoryName = categoryName;
            CounterName = counterName;
            MetricSampleType = metricSampleType;
            UnitCaption = unitCaption;
            Description = description;
            Key = MetricDefinition.GetKey(metricsSystem, categoryName, counterName);
            Metrics = new CustomSampledMetricCollection(this);

            Log.Metrics.Add(this);
            Log.RecordDefinition(PlainText.Line("D", Key, "Sampled", metricsSystem, categoryName, counterName, metricSampleType, unitCaption, description));
        }

        public string Key { get; private set; }
        public string MetricsSystem { get; private set; }
        public string CategoryName { get; private set; }
        public string CounterName { get; private set; }
        public MetricSampleType MetricSampleType { get; private set; }
        public string UnitCaption { get; private set; }
        public string Description { get; private set; }
        public CustomSampledMetricCollection Metrics { get; private set; }
    }
}
