namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "Events".</summary>
    public sealed partial class Events
    {
        public string Event_Code { get; set; }
        public string Event_Description { get; set; }
    }
}
