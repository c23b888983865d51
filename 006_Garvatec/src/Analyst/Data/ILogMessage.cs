/*
 * Declares the read-only view of one log message on the analysis side: its identity and order,
 * severity and text, source location and an optional exception.
 */
using System;

namespace Garvatec.Analyst.Data
{
    /// <summary>
    /// A log message as the analysis side sees it.
    /// </summary>
    public interface ILogMessage
    {
        Guid Id { get; }
        long Sequence { get; }
        DateTimeOffset Timestamp { get; }
        LogMessageSeverity Severity { get; }
        string CategoryName { get; }
        string Caption { get; }
        string Description { get; }
        string Details { get; }
        string MethodName { get; }
        string ClassName { get; }
        string FileName { get; }
        int LineNumber { get; }
        bool HasMethodInfo { get; }
        bool HasException { get; }
        IExceptionInfo Exception { get; }
    }
}
