/*
 * Deletes zip artifact files under the configured base path when a retention policy fires, and can
 * also remove files on disk that no artifact row points to. IsReadyToRunAsync runs first: with a
 * retention size set, it sums the zip files and stores the total in artifactLibrarySizeBytes,
 * which PurgeAsync needs to work out how many bytes to free. PurgeAsync then walks the database's
 * purge list, deleting files and rows until enough bytes are gone. Afterwards it scans the disk,
 * mapping each path to a build id and name through two path layouts, the older of which needs a
 * lazily built map from application, release and build number to build id.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Retention;

internal sealed class ArtifactRetentionPolicy(RetentionPolicies_Extended policy) : RetentionPolicyBase(policy)
{
    /// <summary>
    /// Current layout, relative to the base path: A&lt;number&gt;/R&lt;number&gt;/B&lt;build
    /// id&gt;/&lt;name&gt;.zip, with either slash as separator; group 1 is the build id and group 2
    /// the file name without .zip.
    /// </summary>
    private static readonly LazyRegex ArtifactPathRegex = new(
        @"^A[0-9]+[\\/]R[0-9]+[\\/]B(?<1>[0-9]+)[\\/](?<2>[^\\/]+)\.zip$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase
    );

    /// <summary>
    /// Older layout: &lt;application id&gt;/&lt;release&gt;/&lt;build
    /// number&gt;/&lt;number&gt;/&lt;name&gt;.zip; the fourth segment is matched but not captured,
    /// and groups 1 to 4 give application id, release, build number and name.
    /// </summary>
    private static readonly LazyRegex LegacyArtifactPathRegex = new(
        @"^(?<1>[0-9]+)[\\/](?<2>[^\\/]+)[\\/](?<3>[^\\/]+)[\\/][0-9]+[\\/](?<4>[^\\/]+)\.zip$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase
    );

    /// <summary>
    /// Total bytes of zip files, set only by IsReadyToRunAsync when a retention size is configured;
    /// null means it was not computed.
    /// </summary>
    private long? artifactLibrarySizeBytes;
    /// <summary>
    /// Built on first use, which happens only when a disk path matches the older layout, so the
    /// build listing is never loaded for libraries that hold only current-layout paths.
    /// </summary>
    private Lazy<SortedList<LegacyBuildSpecifier, int>> buildIdMap = new(GetBuildMap);

    public override async Task PurgeAsync(CancellationToken cancellationToken)
    {
        // When verbose logging is off the delegate discards its message, so the per-file messages
        // below cost only their string building.
        var logVerbose = BuildMasterConfig.Retention.VerboseLoggingEnabled ? s => this.LogDebug(s) : (Action<string>)(_ => { });
        var artifactsPath = BuildMasterConfig.Artifacts.BasePath;
        if (string.IsNullOrWhiteSpace(artifactsPath) || !Directory.Exists(artifactsPath))
        {
            this.LogWarning("Artifacts path was empty or does not exist: " + artifactsPath);
            return;
        }

        // The database decides which artifacts the policy covers; this method only removes their
        // files and rows.
        var artifacts = (await DB.RetentionPolicies_GetArtifactsToPurgeAsync(Policy.RetentionPolicy_Id))
            .Select(a => new Artifact(a)).ToList();

        // With no retention size the budget is effectively unlimited, so the whole list is
        // processed.
        var sizeToDelete = long.MaxValue;
        if (Policy.Retention_Size.HasValue)
        {
            if (!this.artifactLibrarySizeBytes.HasValue)
            {
                this.LogError("Retention policy specifies a retention size, but the artifact library size could not be calculated.");
                return;
            }

            // Bytes to free so the library fits the limit, which is given in megabytes: a 1,500 MB
            // library with a 1,000 MB limit gives 524,288,000 bytes.
            sizeToDelete = this.artifactLibrarySizeBytes.Value - (Policy.Retention_Size.Value * 1024 * 1024);
            this.LogDebug($"Only deleting {sizeToDelete} artifact file bytes...");
        }

        foreach (var artifact in artifacts)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var fullPath = artifact.FullPath;

            try
            {
                var fi = new FileInfo(fullPath);
                if (fi.Exists)
                {
                    this.LogDebug("Deleting " + fullPath + "...");
                    if (this.Simulation)
                    {
                        // Simulation subtracts the size too, so its log shows the same stopping
                        // point a real run would reach.
                        sizeToDelete -= fi.Length;
                    }
                    else
                    {
                        // The length is read first: once the file is gone, reading it throws.
                        sizeToDelete -= fi.Length;
                        // The file goes before its database row; if deletion throws, the row
                        // stays, and the catch below logs a warning and moves on to the next
                        // artifact.
                        fi.Delete();
                        await DB.Artifacts_DeleteArtifactAsync(artifact.BuildId, artifact.Name);
                    }

                    if (sizeToDelete <= 0)
                    {
                        this.LogDebug("No more artifacts will be deleted because a retention size is set.");
                        break;
                    }
                }
                else
                {
                    // A missing file is only logged; its database row is left in place.
                    logVerbose("File at " + fullPath + " does not exist.");
                }
            }
            catch (Exception ex)
            {
                this.LogWarning($"Could not delete {fullPath}: {ex}");
            }
        }

        // Orphan pass: a zip on disk whose build id and name have no artifact row is deleted.
        if (Policy.PurgeOrphanedArtifacts_Indicator.Value)
        {
            this.LogInformation("Beginning purge of orphaned artifacts...");

            this.LogDebug("Scanning file system for all artifacts...");
            // Enumerated lazily as the loop runs; paths that match neither layout are dropped
            // after ParseArtifactIdFromDiskPath logs a warning.
            var diskArtifacts = Directory.EnumerateFiles(artifactsPath, "*.zip", SearchOption.AllDirectories)
                .Select(f => (info: ParseArtifactIdFromDiskPath(artifactsPath, f), path: f))
                .Where(a => a.info is not null)
                .Select(a => (info: a.info.Value, path: a.path));

            this.LogDebug("Getting all artifact details from database...");
            // Snapshot of every artifact row, matched through TinyArtifactInfo equality, which
            // means the same build id and the same name ignoring case.
            var allDbArtifacts = DB.Context.Default.Artifacts_GetArtifacts()
                .Select(a => new TinyArtifactInfo(a.Build_Id, a.Artifact_Name))
                .ToHashSet();
            this.LogDebug($"Found {allDbArtifacts.Count} artifacts in the database.");

            this.LogDebug("Comparing file system artifacts to database artifacts...");
            var attemptedDeleted = 0;
            var successfulDeleted = 0;
            var skipped = 0;
            foreach (var item in diskArtifacts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!allDbArtifacts.Contains(item.info))
                {
                    // The snapshot predates the disk scan, so an artifact created since then would
                    // look orphaned; this fresh lookup keeps its file.
                    var recheckArtifact = await DB.Artifacts_GetArtifactByBuildIdAsync(item.info.BuildId, item.info.Name);
                    if (recheckArtifact != null)
                    {
                        this.LogDebug($"Artifact at \"{item.path}\" was added after the purge began; will not delete.");
                        continue;
                    }

                    this.LogInformation($"Orphaned artifact found at \"{item.path}\", deleting...");

                    var fi = new FileInfo(item.path);
                    try
                    {
                        if (!this.Simulation)
                            fi.Delete();
                        // Counted in simulation too, so the summary reports what a real run would
                        // have removed.
                        successfulDeleted++;
                    }
                    catch (Exception ex)
                    {
                        this.LogWarning($"Could not delete \"{item.path}\": {ex}");
                    }
                    attemptedDeleted++;
                }
                else
                {
                    logVerbose($"Artifact at \"{item.path}\" found in database; will not delete.");
                    skipped++;
                }
            }

            this.LogInformation($"{successfulDeleted} successful of {attemptedDeleted} orphaned artifacts deleted from disk.");
            logVerbose(skipped.ToString() + " artifacts on disk had matching database artifact.");

            this.LogInformation("Orphaned artifact purge complete.");
        }
    }

    /// <summary>
    /// With a retention size set, the purge is ready only when the library total is strictly
    /// greater than the limit: a 2,048 MB limit gives a trigger of 2,147,483,648 bytes, and a
    /// library of exactly that size is not purged.
    /// </summary>
    protected override ValueTask<bool> IsReadyToRunAsync()
    {
        // Returns false when Mode is anything other than FileSystem (artifacts kept under the base path).
        if (BuildMasterConfig.Artifacts.Mode != ArtifactStorageMode.FileSystem)
        {
            this.LogWarning("Artifact retention policy doesn not currently support externally stored artifacts.");
            return new ValueTask<bool>(false);
        }

        var logVerbose = BuildMasterConfig.Retention.VerboseLoggingEnabled ? s => this.LogDebug(s) : (Action<string>)(_ => { });
        if (!Policy.Retention_Size.HasValue)
        {
            logVerbose("Retention size not set; ready to run.");
            return new ValueTask<bool>(true);
        }

        var artifactsPath = BuildMasterConfig.Artifacts.BasePath;
        if (string.IsNullOrWhiteSpace(artifactsPath) || !Directory.Exists(artifactsPath))
        {
            this.LogWarning("Cannot determine artifact size; artifacts path was empty or does not exist: " + artifactsPath);
            return new ValueTask<bool>(false);
        }

        var triggerSizeBytes = Policy.Retention_Size.Value * 1024 * 1024;
        logVerbose($"Trigger size is set to {triggerSizeBytes}. Beginning artifact size calculation task...");

        try
        {
            this.artifactLibrarySizeBytes = GetArtifactLibrarySize(artifactsPath);
        }
        catch (TimeoutException)
        {
            this.LogError("It has taken longer than 5 minutes to calculate the size of the artifact library; will not purge artifacts.");
            return new ValueTask<bool>(false);
        }

        if (this.artifactLibrarySizeBytes > triggerSizeBytes)
        {
            this.LogDebug("Artifacts size is greater than the trigger size: " + triggerSizeBytes);
            return new ValueTask<bool>(true);
        }

        this.LogDebug($"Artifacts total size is {this.artifactLibrarySizeBytes}; less than the trigger size: {triggerSizeBytes}");
        return new ValueTask<bool>(false);
    }

    /// <summary>
    /// Tries the current layout and then the older one; a path matching neither, or any exception
    /// such as a number too large for int.Parse, ends in a warning and null.
    /// </summary>
    private TinyArtifactInfo? ParseArtifactIdFromDiskPath(string artifactsPath, string path)
    {
        if (path == null) return null;

        try
        {
            // Paths from EnumerateFiles begin with the base path, so cutting it and the separators
            // leaves the relative part: base C:\Artifacts and file
            // C:\Artifacts\A3\R12\B345\Setup.zip give A3\R12\B345\Setup.zip, parsed as build 345,
            // name Setup.
            var localPath = path.Substring(artifactsPath.Length).Trim('\\', '/');
            var match = ArtifactPathRegex.Match(localPath);
            if (match.Success)
            {
                var buildId = int.Parse(match.Groups[1].Value);
                var name = match.Groups[2].Value;
                return new TinyArtifactInfo(buildId, name);
            }

            match = LegacyArtifactPathRegex.Match(localPath);
            if (match.Success)
            {
                var appId = int.Parse(match.Groups[1].Value);
                var release = match.Groups[2].Value;
                var build = match.Groups[3].Value;
                var name = match.Groups[4].Value;
                // A path such as 7\1.2\15\9\Setup.zip looks up application 7, release 1.2, build
                // 15; with no matching build the id falls back to -1, which then goes through the
                // same database checks as any other id.
                var buildId = this.buildIdMap.Value.GetValueOrDefault(new LegacyBuildSpecifier(appId, release, build), -1);
                return new TinyArtifactInfo(buildId, name);
            }
        }
        catch
        {
        }

        this.LogWarning("Error attempting to parse artifact ID from path: " + path);
        return null;
    }

    /// <summary>
    /// Sums the lengths of all zip files below the path, returning 0 if the directory is missing
    /// and skipping any file whose length cannot be read. Elapsed time is checked after each file,
    /// and past five minutes it throws TimeoutException, which IsReadyToRunAsync treats as not
    /// ready.
    /// </summary>
    private static long GetArtifactLibrarySize(string artifactPath)
    {
        var dirInfo = new DirectoryInfo(artifactPath);
        if (!dirInfo.Exists)
            return 0;

        var result = 0L;

        var sw = Stopwatch.StartNew();
        foreach (var fi in dirInfo.EnumerateFiles("*.zip", SearchOption.AllDirectories))
        {
            try
            {
                result += fi.Length;
            }
            catch
            {
            }

            if (sw.ElapsedMilliseconds >= 1000 * 60 * 5)
                throw new TimeoutException();
        }

        return result;
    }

    /// <summary>
    /// Keys each build id of every cached application by application id, release number and build
    /// number. versionStrings hands back the first instance of each equal string, so builds sharing
    /// a release or build number share one string in the map.
    /// </summary>
    private static SortedList<LegacyBuildSpecifier, int> GetBuildMap()
    {
        using var db = new DB.Context();

        var applications = ApplicationCache.GetApplications(true).Select(a => a.Application_Id).OrderBy(a => a).ToArray();
        var buildMap = new SortedList<LegacyBuildSpecifier, int>();
        var versionStrings = new Dictionary<string, string>();
        foreach (var appId in applications)
        {
            foreach (var build in db.Builds_GetBuilds(appId))
            {
                var release = versionStrings.GetValueOrDefault(build.Release_Number);
                if (release == null)
                {
                    versionStrings.Add(build.Release_Number, build.Release_Number);
                    release = build.Release_Number;
                }

                var buildNumber = versionStrings.GetValueOrDefault(build.Build_Number);
                if (buildNumber == null)
                {
                    versionStrings.Add(build.Build_Number, build.Build_Number);
                    buildNumber = build.Build_Number;
                }

                buildMap.Add(new LegacyBuildSpecifier(build.Application_Id, release, buildNumber), build.Build_Id);
            }
        }

        return buildMap;
    }

    /// <summary>
    /// The hash uses the same case-insensitive comparer as equality, so (345, Setup) and (345,
    /// SETUP) are equal and hash alike, as the HashSet lookup in PurgeAsync requires.
    /// </summary>
    private readonly struct TinyArtifactInfo(int buildId, string? name) : IEquatable<TinyArtifactInfo>
    {
        public int BuildId { get; } = buildId;
        public string? Name { get; } = name;

        public static bool Equals(in TinyArtifactInfo a1, in TinyArtifactInfo a2) =>
            a1.BuildId == a2.BuildId && string.Equals(a1.Name, a2.Name, StringComparison.OrdinalIgnoreCase);

        public bool Equals(TinyArtifactInfo other) => Equals(this, other);

        public override bool Equals(object? obj) => obj is TinyArtifactInfo info && this.Equals(info);

        public override int GetHashCode() => this.BuildId << 16 ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name ?? string.Empty);
    }

    /// <summary>
    /// Ordering goes by application id, then release number, then build number, the strings
    /// compared ordinally ignoring case; SortedList finds keys through this ordering, so Compare
    /// and Equals have to agree.
    /// </summary>
    private readonly struct LegacyBuildSpecifier(int applicationId, string? releaseNumber, string? buildNumber)
        : IComparable<LegacyBuildSpecifier>,
          IComparable,
          IEquatable<LegacyBuildSpecifier>
    {
        public int ApplicationId { get; } = applicationId;
        public string? ReleaseNumber { get; } = releaseNumber;
        public string? BuildNumber { get; } = buildNumber;

        public static int Compare(in LegacyBuildSpecifier a1, in LegacyBuildSpecifier a2)
        {
            var result = a1.ApplicationId.CompareTo(a2.ApplicationId);
            if (result != 0) return result;
            result = string.Compare(a1.ReleaseNumber, a2.ReleaseNumber, StringComparison.OrdinalIgnoreCase);
            if (result != 0) return result;
            return string.Compare(a1.BuildNumber, a2.BuildNumber, StringComparison.OrdinalIgnoreCase);
        }

        public static bool Equals(in LegacyBuildSpecifier a1, in LegacyBuildSpecifier a2) =>
            a1.ApplicationId == a2.ApplicationId && string.Equals(a1.ReleaseNumber, a2.ReleaseNumber, StringComparison.OrdinalIgnoreCase) && string.Equals(a1.BuildNumber, a2.BuildNumber, StringComparison.OrdinalIgnoreCase);

        public int CompareTo(LegacyBuildSpecifier other) => Compare(this, other);

        /// <summary>
        /// Accepts only another LegacyBuildSpecifier; anything else, null included, throws
        /// ArgumentException.
        /// </summary>
        int IComparable.CompareTo(object? obj) => obj is LegacyBuildSpecifier specifier ? this.CompareTo(specifier) : throw new ArgumentException();

        public bool Equals(LegacyBuildSpecifier other) => Equals(this, other);

        public override bool Equals(object? obj) => obj is LegacyBuildSpecifier info && this.Equals(info);

        public override int GetHashCode() => ApplicationId << 16 ^ StringComparer.OrdinalIgnoreCase.GetHashCode(ReleaseNumber ?? string.Empty) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(BuildNumber ?? string.Empty);
    }
}
