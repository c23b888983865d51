namespace Garvatec.Monitor
{
    /// <summary>
    /// Whether a write returns at once (Queued) or after the message is in the session file.
    /// </summary>
    public enum LogWriteMode
    {
        Queued = 0,
        WaitForCommit = 1
    }
}
