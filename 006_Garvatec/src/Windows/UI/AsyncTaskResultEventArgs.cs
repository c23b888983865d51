using System;

namespace Garvatec.Windows.UI
{
    /// <summary>
    /// How a task ended, with the message for the user and the exception of a failure.
    /// </summary>
    public class AsyncTaskResultEventArgs : EventArgs
    {
        public AsyncTaskResultEventArgs(AsyncTaskResult result, string message)
            : this(result, message, null)
        {
        }

        public AsyncTaskResultEventArgs(AsyncTaskResult result, string message, Exception exception)
        {
            Result = result;
            Message = message;
            Exception = exception;
        }

        public AsyncTaskResult Result { get; private set; }
        public string Message { get; private set; }
        public Exception Exception { get; private set; }
    }
}
