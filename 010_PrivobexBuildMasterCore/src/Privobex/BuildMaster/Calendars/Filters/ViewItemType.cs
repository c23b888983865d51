using System;

namespace Privobex.BuildMaster.Calendars.Filters
{
    /// <summary>The kinds of items a calendar view shows; a view may show several.</summary>
    [Flags]
    public enum ViewItemType
    {
        PastDeployments = 1,
        ScheduledDeployments = 2,
        GateWindowDates = 4,
        ReleaseTargetDates = 8
    }
}
