namespace Privobex.BuildMaster.Calendars
{
    /// <summary>One thing shown on a calendar: what, when, and the view whose colours it takes.</summary>
    public sealed class Entry
    {
        public Entry(View view, DateRange dateRange, string summary)
        {
            this.View = view;
            this.DateRange = dateRange;
            this.Summary = summary;
        }

        public View View { get; }
        public DateRange DateRange { get; }
        public string Summary { get; }
    }
}
