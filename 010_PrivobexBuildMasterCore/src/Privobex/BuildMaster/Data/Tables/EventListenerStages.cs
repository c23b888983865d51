namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "EventListenerStages".</summary>
    public sealed partial class EventListenerStages
    {
        public int EventListener_Id { get; set; }
        public string PipelineStage_Name { get; set; }
    }
}
