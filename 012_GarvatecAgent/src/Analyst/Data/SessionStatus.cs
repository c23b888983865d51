namespace Garvatec.Analyst.Data
{
    /// <summary>
    /// Where a session is in its life: running, ended normally, or ended without closing its file.
    /// </summary>
    public enum SessionStatus
    {
        Unknown = 0,
        Running = 1,
        Normal = 2,
        Crashed = 3
    }
}
