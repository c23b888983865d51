namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "EventListenerApplications".</summary>
    public sealed partial class EventListenerApplications
    {
        public int EventListener_Id { get; set; }
        public int Application_Id { get; set; }
    }
}
