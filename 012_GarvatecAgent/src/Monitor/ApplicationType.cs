namespace Garvatec.Monitor
{
    /// <summary>
    /// The kind of process a session was recorded in.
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
