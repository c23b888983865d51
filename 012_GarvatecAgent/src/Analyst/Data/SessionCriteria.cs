namespace Garvatec.Analyst.Data
{
    /// <summary>
    /// Which sessions a send-session command asks an agent for.
    /// </summary>
    public enum SessionCriteria
    {
        None = 0,
        ActiveSession = 1
    }
}
