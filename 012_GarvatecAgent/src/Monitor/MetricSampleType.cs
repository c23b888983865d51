namespace Garvatec.Monitor
{
    /// <summary>
    /// How the samples of a sampled metric are read: Value samples are the value itself.
    /// </summary>
    public enum MetricSampleType
    {
        Value = 0
    }
}
