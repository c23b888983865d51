namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "EventListenerApplicationGroups".</summary>
    public sealed partial class EventListenerApplicationGroups
    {
        public int EventListener_Id { get; set; }
        public int ApplicationGroup_Id { get; set; }
    }
}
