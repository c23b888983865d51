namespace Garvatec.Monitor
{
    /// <summary>
    /// Builds the keys that metric definitions are found by.
    /// </summary>
    public static class MetricDefinition
    {
        public static string GetKey(string metricsSystem, string categoryName, string counterName)
        {
            return string.Format("{0}.{1}.{2}", metricsSystem, categoryName, counterName);
        }

        public static string GetKey(string metricsSystem, string categoryName, string counterName, string instanceName)
        {
            string key = GetKey(metricsSystem, categoryName, counterName);
            return string.IsNullOrEmpty(instanceName) ? key : key + "." + instanceName;
        }
    }
}
