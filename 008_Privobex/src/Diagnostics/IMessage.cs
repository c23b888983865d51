/*
 * Describes one log entry as sinks and messengers read it: level, text, category, details and
 * exception.
 */
using System;

namespace Privobex.Diagnostics
{
    public interface IMessage
    {
        MessageLevel Level { get; }
        string Message { get; }
        string Category { get; }
        string Details { get; }
        Exception Exception { get; }
    }
}
