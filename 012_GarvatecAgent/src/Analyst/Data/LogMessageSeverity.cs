namespace Garvatec.Analyst.Data
{
    /// <summary>
    /// How severe a log message is; lower numbers are more severe.
    /// </summary>
    public enum LogMessageSeverity
    {
        None = 0,
        Critical = 1,
        Error = 2,
        Warning = 4,
        Information = 8,
        Verbose = 16
    }
}
