namespace Garvatec.Monitor
{
    /// <summary>
    /// The metric definitions of a session.
    /// </summary>
    public interface IMetricDefinitionCollection
    {
    }
}
