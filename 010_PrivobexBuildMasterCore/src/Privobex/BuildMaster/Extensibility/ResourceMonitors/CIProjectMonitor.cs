/*
 * Reports the latest stored build of each scope of a CI project, and syncs a project's builds from
 * its CI server into the database. GetCurrentStatesAsync reads only what SyncCIProjectAsync last
 * stored, so the states are as fresh as the last sync. A sync gathers every build, writes them,
 * then sets LastSync and LastSyncError on the project and saves it back onto its secure resource
 * row. A cancellation skips both the write and the save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;
using Privobex.Extensibility.CIServers;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.ResourceMonitors;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.ResourceMonitors
{
    /// <summary>Watches the scopes of a CI project for new builds.</summary>
    [DisplayName("CI Project Monitor")]
    [Description("Detects new builds in the scopes of a CI server project.")]
    public sealed class CIProjectMonitor : ResourceMonitor
    {
        public override Type ResourceType => typeof(CIProject);

        /// <summary>
        /// The latest build of each scope, as last synced from the CI server: the newest by date, else by id.
        /// </summary>
        public override async Task<IReadOnlyDictionary<string, ResourceMonitorState>> GetCurrentStatesAsync(IResourceMonitorContext context, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(context);
            var states = new Dictionary<string, ResourceMonitorState>();
            // Only a stored monitor whose resource row is known yields states; any other context
            // gets an empty dictionary.
            if (context is BuildMasterResourceMonitorContext { Model.ResourceInfo: { } resourceInfo })
            {
                // TryAdd keeps the first build seen for each scope, so which build counts as a
                // scope's latest rests on the order the query returns. A null scope is keyed as
                // the empty string.
                foreach (var build in await DB.CIServerBuilds_GetBuildsAsync(resourceInfo.SecureResource_Id, null).ConfigureAwait(false))
                    states.TryAdd(build.Scope_Text ?? string.Empty, new CILatestBuildState { BuildId = build.CIBuild_Id });
            }

            return states;
        }

        /// <summary>
        /// Reads the project's builds from its CI server into BuildMaster, and records on the project when that
        /// was done and why it failed, if it did.
        /// </summary>
        public static async Task SyncCIProjectAsync(CIProject project, SecureResources resourceInfo, ILogSink log, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(project);
            ArgumentNullException.ThrowIfNull(resourceInfo);

            log?.Log(MessageLevel.Debug, $"Syncing builds of CI project \"{resourceInfo.SecureResource_Name}\"...");
            try
            {
                // All builds are gathered before any write, so a failure or cancellation while
                // listing them means the update is never called.
                var builds = new List<CIBuildInfo>();
                // Credentials are resolved within the resource's application.
                await foreach (var build in project.GetBuildsAsync(new CredentialResolutionContext(resourceInfo.Application_Id), cancellationToken).ConfigureAwait(false))
                    builds.Add(build);

                await DB.CIServerBuilds_UpdateBuildsAsync(resourceInfo.SecureResource_Id, builds).ConfigureAwait(false);
                // Clears an error left by an earlier failed sync.
                project.LastSyncError = null;
                log?.Log(MessageLevel.Debug, $"{builds.Count} builds of CI project \"{resourceInfo.SecureResource_Name}\" synced.");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The filter lets OperationCanceledException propagate, so a cancelled sync
                // records neither an error nor LastSync.
                project.LastSyncError = ex.Message;
                log?.Log(MessageLevel.Warning, $"CI project \"{resourceInfo.SecureResource_Name}\" could not be synced: {ex.Message}", ex.ToString(), ex);
            }

            // Reached after success or after any other failure, so LastSync records the attempt,
            // not a success.
            project.LastSync = DateTime.UtcNow;
            // Stores the re-serialized project, now carrying LastSync and LastSyncError, with the
            // row's other values passed through unchanged.
            await DB.SecureResources_CreateOrUpdateSecureResourceAsync(
                resourceInfo.SecureResource_Name,
                resourceInfo.SecureResource_Description,
                resourceInfo.Application_Id,
                resourceInfo.ResourceType_Code,
                Persistence.SerializeToPersistedObjectXml(project),
                resourceInfo.Credential_Name,
                resourceInfo.SecureResource_Id
            ).ConfigureAwait(false);
        }
    }
}
