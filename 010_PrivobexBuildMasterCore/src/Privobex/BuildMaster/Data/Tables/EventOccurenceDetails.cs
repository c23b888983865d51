namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "EventOccurenceDetails".</summary>
    public sealed partial class EventOccurenceDetails
    {
        public int EventOccurence_Id { get; set; }
        public string Detail_Name { get; set; }
        public string Detail_Value { get; set; }
    }
}
