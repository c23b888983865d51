using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Calendars26;

/// <summary>
/// Represents the view model for a date within a calendar.
/// </summary>
internal sealed record Calendar26Date
{
        [JsonPropertyName("applicationId")]
        public int ApplicationId { get; set; }
        [JsonPropertyName("applicationName")]
        public required string ApplicationName { get; set; }
        [JsonPropertyName("releaseNumber")]
        public string? ReleaseNumber{ get; set; }
        [JsonPropertyName("dateName")]
        public string? DateName { get; set; }
        [JsonConverter(typeof(CalendarDateConverter))]
        [JsonPropertyName("startDate")]
        public DateTime? StartDate { get; set; }
        [JsonConverter(typeof(CalendarDateConverter))]
        [JsonPropertyName("endDate")]
        public DateTime? EndDate { get; set; }
        [JsonPropertyName("color")]
        public string? Color { get; set; }
        [JsonPropertyName("isGenerated")]
        public bool IsGenerated { get; set; }
        [JsonPropertyName("url")]
        public required string Url { get; set; }
        [JsonPropertyName("applicationIcon")]
        public required string ApplicationIcon { get; set; }
        [JsonPropertyName("isModal")]
        public bool IsModal { get; set; }
}
/// <summary>
/// Reads and writes nullable dates as "yyyy-MM-dd" text. The time of day is dropped on write.
/// </summary>
internal class CalendarDateConverter : JsonConverter<DateTime?>
{
    private readonly string format = "yyyy-MM-dd";

    public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null gives null here and so reads as no date. A number or other non-string token
        // throws instead.
        string? value = reader.GetString();
        // AssumeUniversal with AdjustToUniversal keeps the parsed value at UTC midnight, so
        // "2024-03-10" reads back as 10 March in any time zone. Anything that is
        // not exactly year-month-day, including empty text, yields null rather than an error.
        if (!DateTime.TryParseExact(value, format, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var date))
        {
            return null;
        }
        return date;
    }

    public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
    {
        if (!value.HasValue)
        {
            // A missing date is written as JSON null, not as an empty string.
            writer.WriteNullValue();
            return;
        }
        writer.WriteStringValue(value.HasValue ? value.Value.ToString(format) : null);
    }
}
