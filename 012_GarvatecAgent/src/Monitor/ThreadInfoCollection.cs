using System.Collections.ObjectModel;

namespace Garvatec.Monitor
{
    /// <summary>
    /// The threads of a session, in the order they first wrote a message.
    /// </summary>
    public sealed class ThreadInfoCollection : Collection<ThreadInfo>
    {
    }
}
