using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Events;
using Privobex.Documentation;

namespace Privobex.BuildMaster.Extensibility.EventListeners
{
    /// <summary>
    /// A global event listener, stored as persisted XML in the EventListeners table; the service runs it
    /// for each occurrence of the events it listens to.
    /// </summary>
    public abstract class EventListenerBase
    {
        /// <summary>The user that owns the listener, set from its row before it runs.</summary>
        public string OwnerUsername { get; set; }

        /// <summary>The codes of the events the listener runs for.</summary>
        public abstract IEnumerable<string> GetEventTypes();

        /// <summary>Does the listener's work for an occurrence of one of its events.</summary>
        public abstract Task EventOccurredAsync(BuildMasterEvent e);

        /// <summary>What the listener does, as the listener type tells it; null when the type gives no description of its own.</summary>
        public virtual RichDescription GetCustomDescription() => null;
    }
}
