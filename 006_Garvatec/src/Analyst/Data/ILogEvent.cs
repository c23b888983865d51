namespace Garvatec.Analyst.Data
{
    /// <summary>
    /// A group of equal log messages of a session.
    /// </summary>
    public interface ILogEvent
    {
    }
}
