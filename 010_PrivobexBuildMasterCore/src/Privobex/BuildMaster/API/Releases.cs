using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;

namespace Privobex.BuildMaster
{
    public static partial class API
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

        /// <summary>
        /// Creates the release as <see cref="CreateRelease(int, string, string, string, DB.Context)"/> does, with the variables
        /// (plain text values) and the target dates (by name; a date prompt left empty is not set); gives its number.
        /// </summary>
        public static string CreateRelease(int applicationId, string pipelineName, string releaseNumber, string releaseName, IDictionary<string, string> variables, IDictionary<string, (DateTime? StartDate, DateTime? EndDate)> dates, DB.Context context = null)
        {
            context ??= DB.Context.Default;
            var number = CreateRelease(applicationId, pipelineName, releaseNumber, releaseName, context);
            var releaseId = context.Releases_GetReleaseSlim(applicationId, number).Release_Id;
            foreach (var (name, value) in variables ?? new Dictionary<string, string>())
                context.Variables_CreateOrUpdateReleaseVariable(releaseId, name, "S", PrivobexLib.UTF8Encoding.GetBytes(value ?? string.Empty));
            foreach (var (name, (start, end)) in dates ?? new Dictionary<string, (DateTime?, DateTime?)>())
            {
                if (start is DateTime s && end is DateTime e)
                    context.Releases_CreateOrUpdateReleaseTargetDate(releaseId, name, s, e, null);
            }
            return number;
        }

        /// <summary>A deployable that a release includes, or (for another application's) references at a release of that application.</summary>
        public sealed class ReleaseDeployable(int deployableId, int? referencedApplicationId, string referencedReleaseNumber)
        {
            public int DeployableId { get; } = deployableId;
            public int? ReferencedApplicationId { get; } = referencedApplicationId;
            public string ReferencedReleaseNumber { get; } = referencedReleaseNumber;
        }

        /// <summary>The release's deployables become these (a deployable given twice counts once).</summary>
        public static void UpdateReleaseDeployables(int applicationId, string releaseNumber, IEnumerable<ReleaseDeployable> deployables, DB.Context context = null)
        {
            context ??= DB.Context.Default;
            var release = context.Releases_GetReleaseSlim(applicationId, releaseNumber) ?? throw new ArgumentException($"The application has no release {releaseNumber}.", nameof(releaseNumber));
            context.Releases_SetReleaseDeployables(release.Release_Id, JsonSerializer.Serialize((deployables ?? []).Select(d => new { Deployable_Id = d.DeployableId, Referenced_Release_Number = d.ReferencedReleaseNumber })));
        }
    }
}
}
