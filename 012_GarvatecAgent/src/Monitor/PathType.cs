namespace Garvatec.Monitor
{
    /// <summary>
    /// The kinds of folders the agent keeps files in.
    /// </summary>
    public enum PathType
    {
        LocalConfiguration = 0
    }
}
