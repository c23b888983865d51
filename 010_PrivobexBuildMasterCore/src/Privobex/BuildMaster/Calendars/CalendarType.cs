namespace Privobex.BuildMaster.Calendars
{
    /// <summary>Who a calendar is for: everyone (code G), a team/group (T), or one user (P).</summary>
    public enum CalendarType
    {
        Core,
        Shared,
        Personal
    }
}
