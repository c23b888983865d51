/*
 * Turns an exception and its InnerException chain into plain text records, one per exception, so a
 * log message can carry them without keeping the exception objects.
 */
using System;
using System.Collections.Generic;

namespace Garvatec.Monitor
{
    /// <summary>
    /// One exception of a message's chain, as text.
    /// </summary>
    public sealed class ExceptionInfo
    {
        public string TypeName { get; set; }
        public string Message { get; set; }
        public string Source { get; set; }
        public string StackTrace { get; set; }

        /// <summary>
        /// The exception and its inner exceptions, outermost first.
        /// </summary>
        internal static ExceptionInfo[] FromException(Exception exception)
        {
            List<ExceptionInfo> chain = new List<ExceptionInfo>();
            // Follows InnerException until it is null: a null exception gives an empty array, and
            // an exception with two nested inner ones gives three entries.
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                chain.Add(new ExceptionInfo
                {
                    TypeName = current.GetType().FullName,
                    Message = current.Message,
                    Source = current.Source,
                    StackTrace = current.StackTrace
                });
            }
            return chain.ToArray();
        }
    }
}
