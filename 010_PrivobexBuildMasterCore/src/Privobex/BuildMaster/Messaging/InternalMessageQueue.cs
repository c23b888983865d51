using System;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Messaging
{
    /// <summary>
    /// Carries service messages inside one process, when the service and the web application run
    /// together: the service sets the handler that answers them.
    /// </summary>
    public sealed class InternalMessageQueue
    {
        private InternalMessageQueue()
        {
        }

        public static InternalMessageQueue Instance { get; } = new();

        public Func<object, Task<object>> HandleServiceMessage { get; set; }
    }
}
