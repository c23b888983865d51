namespace Garvatec.Analyst.Data
{
    /// <summary>
    /// The log events of a session analysis.
    /// </summary>
    public interface ILogEventCollection
    {
    }
}
