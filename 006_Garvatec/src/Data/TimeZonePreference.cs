namespace Garvatec.Data
{
	/// <summary>
	/// The time zone in which time values are displayed.
	/// </summary>
    public enum TimeZonePreference
    {
		/// <summary>
		/// No explicit preference; same as using the source's time zone.
		/// </summary>
        None = 0,
		/// <summary>
		/// Use the time zone of the data source.
		/// </summary>
        Source = 0,
		/// <summary>
		/// Use the local time zone of this computer.
		/// </summary>
        Local = 1,
		/// <summary>
		/// Use an explicitly selected time zone.
		/// </summary>
        Explicit = 2
    }
}
