namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "CalendarViews".</summary>
    public sealed partial class CalendarViews
    {
        public int CalendarView_Id { get; set; }
        public int Calendar_Id { get; set; }
        public string CalendarView_Configuration { get; set; }
    }
}
