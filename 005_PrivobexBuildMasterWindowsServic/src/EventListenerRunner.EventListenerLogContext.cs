using Privobex.BuildMaster.Extensibility;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    partial class EventListenerRunner
    {
        /// <summary>The listener whose run failed, in the application where the event occurred.</summary>
        partial class EventListenerLogContext
        {
            public EventListenerLogContext(int eventListenerId, int? applicationId)
                : base(applicationId: applicationId)
            {
                this.EventListenerId = eventListenerId;
            }
        }
    }
}
