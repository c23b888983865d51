using System;

namespace Privobex.BuildMaster.Calendars
{
    /// <summary>A span of time from <see cref="Start"/> up to (not including) <see cref="End"/>.</summary>
    public readonly struct DateRange
    {
        public DateRange(DateTimeOffset start, DateTimeOffset end)
        {
            this.Start = start;
            this.End = end < start ? start : end;
        }

        public DateTimeOffset Start { get; }
        public DateTimeOffset End { get; }

        /// <summary>The whole month, in UTC.</summary>
        public static DateRange FromMonth(int year, int month)
        {
            var start = new DateTimeOffset(year, month, 1, 0, 0, 0, TimeSpan.Zero);
            return new DateRange(start, start.AddMonths(1));
        }

        /// <summary>Whether any part of the range falls on the date's day; an empty range counts on the day it stands at.</summary>
        public bool OccursOnDate(DateTimeOffset date)
        {
            var day = new DateTimeOffset(date.Date, TimeSpan.Zero);
            var next = day.AddDays(1);
            return this.Start < next && (this.End > day || (this.End == this.Start && this.Start >= day));
        }
        public bool Overlaps(DateRange other) => this.Start < other.End && (this.End > other.Start || (this.End == this.Start && this.Start >= other.Start));
    }
}
