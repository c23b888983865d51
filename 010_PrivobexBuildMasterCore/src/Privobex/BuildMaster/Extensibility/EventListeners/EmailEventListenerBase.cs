using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.EventListeners
{
    /// <summary>An event listener that sends email to a list of addresses.</summary>
    public abstract class EmailEventListenerBase : EventListenerBase
    {
        [Persistent]
        public string[] EmailAddresses { get; set; }
    }
}
