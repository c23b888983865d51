/*
 * Every twelve hours, asks the product update service for the latest version and raises a
 * notification for a version newer than the running one that has not been seen before.
 * GetLatestVersionAsync posts the license key and current version and reads the currentVersion
 * attribute of a buildmaster root element, returning null on a failed status or an unexpected
 * body. RunAsync compares the result with the version stored in configuration so the same version
 * notifies only once.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Xml.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication;

[DisplayName("Update Checker")]
[Description("Checks for updated versions of BuildMaster and installed extensions.")]
internal sealed class UpdateCheckerRunner : TaskRunner
{
    public override TimeSpan TimedInterval => TimeSpan.FromHours(12);

    protected override async Task RunAsync(object arguments, CancellationToken cancellationToken)
    {
        // A missing or unparsable stored value counts as no previous result, so any newer version
        // notifies.
        if (!Version.TryParse(BuildMasterConfig.Updates.LatestVersion, out var lastCheckResult))
        {
            lastCheckResult = null;
        }

        this.LogInformation("Checking for updated versions of BuildMaster...");
        var latestVersion = await this.GetLatestVersionAsync(cancellationToken);
        // Running 7.0.5: a result of null or 7.0.5 reports no update; 7.0.9 already stored logs
        // and skips; 7.0.9 not stored notifies and is then stored.
        if (latestVersion == null || latestVersion <= PrivobexLib.ApplicationVersion)
        {
            this.LogInformation("No updated versions available.");
        }
        else if (latestVersion == lastCheckResult)
        {
            this.LogInformation($"Latest version is still {latestVersion}; will not raise notification.");
        }
        else
        {
            if (latestVersion > PrivobexLib.ApplicationVersion)
            {
                this.LogInformation($"Raising notification for new version {latestVersion}...");

                // The title joins 20 with Major and Build, so version 24.0.3 reads "BuildMaster
                // 2024.3" with Docker tag 24.0.3.
                await DB.Notifications_AddNotificationAsync($"BuildMaster 20{latestVersion.Major}.{latestVersion.Build} is available",
                    $@"BuildMaster **20{latestVersion.Major}.{latestVersion.Build}** has been released.

On Windows, upgrade using Northwind Installer. On Linux, use the Docker tag `{latestVersion.Major}.0.{latestVersion.Build}`.

[See What's New](https://updates.example/buildmaster/update?from={PrivobexLib.ApplicationVersion.ToString(3)})");
            }

            // only cache version after notification was sent to try and prevent an edge case where the DB goes down before notification is sent
            BuildMasterConfig.Updates.LatestVersion = latestVersion.ToString();
        }
    }

    private async Task<Version> GetLatestVersionAsync(CancellationToken cancellationToken)
    {
        // The key is escaped only when non-blank; a null key interpolates as an empty value.
        string key = BuildMasterConfig.Licensing.Key;
        if (!string.IsNullOrWhiteSpace(key))
            key = Uri.EscapeDataString(key);

        // The POST has no body; the key and version travel in the query string.
        using (var response = await SDK.CreateHttpClient().PostAsync($"{BuildMasterConfig.ServiceUrls.ProductUpdates.TrimEnd('/')}?key={key}&ver={PrivobexLib.ApplicationVersion}", (HttpContent)null, cancellationToken))
        {
            if (!response.IsSuccessStatusCode)
            {
                // The error body is logged, and null makes RunAsync report no update.
                string responseText = await response.Content.ReadAsStringAsync(cancellationToken);
                this.LogError($"Update checker bad response: {response.StatusCode} {responseText}");
                return null;
            }

            using (var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken))
            {
                var x = await XDocument.LoadAsync(responseStream, LoadOptions.None, cancellationToken);
                // Any other root name, or a missing or malformed attribute, falls through to the
                // final null.
                if (x.Root?.Name.LocalName == "buildmaster" && Version.TryParse((string)x.Root.Attribute("currentVersion"), out var latestVersion))
                {
                    this.LogInformation($"Latest version is {latestVersion}.");
                    return latestVersion;
                }
            }
        }

        return null;
    }
}
