namespace Garvatec.Analyst.Data
{
    /// <summary>
    /// The messages of a session.
    /// </summary>
    public interface ILogMessageCollection
    {
    }
}
