namespace Garvatec.Windows.UI
{
    /// <summary>
    /// How a task ended.
    /// </summary>
    public enum AsyncTaskResult
    {
        Success = 0,
        Error = 1
    }
}
