namespace Garvatec.Analyst.Data
{
    /// <summary>
    /// The kind of process a session was recorded in, as the analysis side sees it (same numbers as the agent's).
    /// </summary>
    public enum ApplicationType
    {
        Unknown = 0,
        Console = 1,
        Windows = 2,
        Service = 3,
        AspNet = 4
    }
}
