using System.Collections.ObjectModel;

namespace Garvatec.Monitor
{
    /// <summary>
    /// The messages of a session, in the order they were written.
    /// </summary>
    public sealed class LogMessageCollection : Collection<LogMessage>
    {
    }
}
