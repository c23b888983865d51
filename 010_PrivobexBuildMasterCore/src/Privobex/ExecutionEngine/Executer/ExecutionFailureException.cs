using System;

namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// Fails the statement that is running; the failure travels up to the nearest try/catch or retry
/// block, or ends the run with an error. A message, when there is one, is written to the log once.
/// A fatal failure comes from the script or its setting and is not retried.
/// </summary>
public class ExecutionFailureException : Exception
{
    public ExecutionFailureException()
        : this(false, string.Empty)
    {
    }
    public ExecutionFailureException(string message)
        : this(false, message)
    {
    }
    public ExecutionFailureException(bool fatal, string message)
        : base(message ?? string.Empty)
    {
        this.Fatal = fatal;
    }

    public bool Fatal { get; }
}
