namespace Garvatec.Analyst.Data
{
    /// <summary>
    /// An exception recorded with a log message.
    /// </summary>
    public interface IExceptionInfo
    {
        string TypeName { get; }
        string Message { get; }
    }
}
