namespace Garvatec.Monitor
{
    /// <summary>
    /// A metric definition of any kind, found by its key.
    /// </summary>
    public interface IMetricDefinition
    {
        string Key { get; }
    }
}
