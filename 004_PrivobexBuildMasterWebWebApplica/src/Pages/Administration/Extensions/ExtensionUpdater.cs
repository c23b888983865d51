/*
 * Downloads a chosen set of extensions from the configured feed into the extensions folder. It
 * then asks the service nodes and this process to restart so the new files take effect. Callers
 * build an instance, store it in Current and run UpdateAsync in the background, while status pages
 * poll LatestMessage, Error and Done on that same instance. Each requested name maps to a specific
 * version, or to null, which means whatever the feed lists as latest. Every message goes through
 * Log, which updates the polled state and forwards the message to listeners and the global logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Den;
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;
using Privobex.Extensibility;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;

internal sealed class ExtensionUpdater : ILogger
{
    /// <summary>
    /// Keys are extension names. A non-null value pins that exact version, and a null value asks
    /// for the feed's latest.
    /// </summary>
    private readonly IDictionary<string, ExtensionVersion> extensionsToBeInstalled;

    /// <summary>
    /// Single shared slot that the status page reads on each poll; each Install click replaces it
    /// with a new updater.
    /// </summary>
    public static ExtensionUpdater? Current;

    public ExtensionUpdater(IDictionary<string, ExtensionVersion> extensions) => this.extensionsToBeInstalled = extensions;
    /// <summary>
    /// Every name gets a null version, so UpdateAsync resolves all of them through the latest-only
    /// query.
    /// </summary>
    public ExtensionUpdater(IEnumerable<string> extensionNames) => this.extensionsToBeInstalled = extensionNames.ToDictionary(e => e, _ => (ExtensionVersion)null!);

    public bool Done { get; private set; }
    public bool Error { get; private set; }
    public event EventHandler<LogMessageEventArgs>? MessageLogged;
    public string? LatestMessage { get; private set; }

    /// <summary>
    /// Information and higher replace LatestMessage, so Debug messages reach listeners but never
    /// become the shown status. Error and higher also set Error, which nothing here resets.
    /// </summary>
    public void Log(MessageLevel logLevel, string message)
    {
        if (logLevel >= MessageLevel.Information)
            this.LatestMessage = message;
        if (logLevel >= MessageLevel.Error)
            this.Error = true;

        var m = new LogMessageEventArgs(logLevel, message, nameof(ExtensionUpdater));
        this.MessageLogged?.Invoke(this, m);
        Logger.Log(m);
    }

    public async Task UpdateAsync()
    {
        try
        {
            var client = new PrivobexDenClient(OtterDenUrl);
            this.LogDebug("Getting extension metadata from " + client.FeedUrl + "...");
            // Handles pinned entries: it keeps feed entries whose name is requested and whose
            // version equals the requested one. Null-valued names match nothing here and are
            // picked up by the second query.
            var extensions = (await client.GetExtensionsAsync(includePreviewVersions: false, latestVersionOnly: false).ConfigureAwait(false))
                .Where(e => this.extensionsToBeInstalled.ContainsKey(e.Name) && this.extensionsToBeInstalled[e.Name] != null && e.Version == this.extensionsToBeInstalled[e.Name]);

            // for some extensions, we don't know the specific version, in that case we take the latest
            if (this.extensionsToBeInstalled.Any(e => e.Value == null))
                extensions = extensions.Concat((await client.GetExtensionsAsync(includePreviewVersions: false, latestVersionOnly: true).ConfigureAwait(false)).Where(e => this.extensionsToBeInstalled.ContainsKey(e.Name) && this.extensionsToBeInstalled[e.Name] == null));

            var targetDirectory = ExtensionsPath;

            this.LogDebug("Starting download to " + targetDirectory + "...");

            // If one download throws, the files already downloaded stay in place and control jumps
            // to the outer catch, which ends without any restart.
            foreach (var extension in extensions)
            {
                this.LogInformation($"Downloading {extension.Name} {extension.Version}...");
                await client.DownloadFileAsync(extension, targetDirectory).ConfigureAwait(false);
                this.LogDebug(extension.Name + " downloaded.");
            }

            this.LogInformation("Restarting service...");
            await Task.Delay(1000);
            try
            {
                BuildMasterServiceMessenger.RestartNodes();
            }
            catch (Exception ex)
            {
                this.LogWarning("Service could not be restarted in a timely manner; you may need to restart the service manually to use the updated extensions. The error is: " + ex.Message);
            }
        }
        catch (Exception ex)
        {
            this.LogError("Unhandled exception: " + ex);
            // Done lets pollers stop waiting; Error was already set by the LogError call above.
            this.Done = true;
            return;
        }

        this.LogInformation("Reloading Extensions...");
        await Task.Delay(2000).ConfigureAwait(false);
        ExtensionsManager.Reload();

        RestartMan.RestartProcess();

        // Done is set last, only after the reload and the process restart call return.
        this.Done = true;
    }

    private static string OtterDenUrl => BuildMasterConfig.Extensions.UpdateFeedUrl;
    private static string ExtensionsPath => BuildMasterConfig.Extensions.ExtensionsPath;
}
