using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;

namespace Privobex.BuildMaster.API
{
    /// <summary>Creating releases and working out their numbers by the application's release number scheme.</summary>
    public static class Releases
    {
        /// <summary>
        /// The number after <paramref name="lastReleaseNumber"/>: "DateBased" gives today's date (yyyy.MM.dd, UTC);
        /// otherwise the minor part is counted up and later parts reset ("1.4" gives "1.5", "1.4.2" gives "1.5.0").
        /// With no last release, the first number of the scheme ("1.0", or "1.0.0" for "MajorMinorRevision").
        /// </summary>
        public static string GetNextReleaseNumber(string lastReleaseNumber, string releaseNumberSchemeName)
        {
            if (string.Equals(releaseNumberSchemeName, "DateBased", StringComparison.OrdinalIgnoreCase))
                return DateTime.UtcNow.ToString("yyyy.MM.dd");

            if (string.IsNullOrWhiteSpace(lastReleaseNumber))
                return string.Equals(releaseNumberSchemeName, "MajorMinorRevision", StringComparison.OrdinalIgnoreCase) ? "1.0.0" : "1.0";

            return Pipeline.GetNextReleaseNumber(lastReleaseNumber.Trim());
        }

        /// <summary>
        /// Creates a release of the application that uses the pipeline, and gives its number: the one asked for, or
        /// when the application already has a release of that number, the next free one after it.
        /// </summary>
        public static string CreateRelease(int applicationId, string pipelineName, string releaseNumber, string releaseName = null, DB.Context context = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(releaseNumber);
            context ??= DB.Context.Default;

            var number = releaseNumber.Trim();
            while (context.Releases_GetReleaseSlim(applicationId, number) != null)
                number = Pipeline.GetNextReleaseNumber(number);

            context.Releases_CreateOrUpdateRelease(applicationId, number, pipelineName, string.IsNullOrWhiteSpace(releaseName) ? null : releaseName.Trim());
            return number;
        }
    }
}
