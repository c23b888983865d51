namespace Garvatec.Monitor
{
    /// <summary>
    /// The mode the operating system was started in.
    /// </summary>
    public enum BootMode
    {
        Normal = 0,
        FailSafe = 1,
        FailSafeWithNetwork = 2
    }
}
