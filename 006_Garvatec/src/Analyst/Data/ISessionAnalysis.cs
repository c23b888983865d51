namespace Garvatec.Analyst.Data
{
    /// <summary>
    /// The log events found in a session.
    /// </summary>
    public interface ISessionAnalysis
    {
        ISession Session { get; }
        ILogEventCollection LogEvents { get; }
    }
}
