namespace Garvatec.Agent.Metrics
{
    /// <summary>
    /// How an event metric value is summarized over many samples.
    /// </summary>
    public enum SummaryFunction
    {
        Count = 0,
        Average = 1,
        Info = 2
    }
}
