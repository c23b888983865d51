/*
 * Turns an application into a zip-format universal package and back, and creates or updates an
 * application from one. ReadApplicationAsync gathers the stored application, its own raft items
 * and, optionally, its releases. Write lays them out as upack.json, application.json,
 * raft/<type>/<name> entries and history.json, and Read parses that same layout back into an
 * instance. ImportAsync writes an instance into the database and the raft, and when the name is
 * taken it picks a new name, edits the existing application or throws. RecordImportedPackageAsync
 * then notes the source package in the configuration, and GetFeed turns a stored package source
 * into a feed client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.Diagnostics;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensions.PackageSources;
using Privobex.Serialization;
using Privobex.UPack;
using Privobex.UPack.Net;

namespace Privobex.BuildMaster.Applications.ImportExport
{
    /// <summary>
    /// An application as a universal package (a zip): upack.json names the package; application.json holds the
    /// application's name, description, group, number schemes and configuration; raft/&lt;type&gt;/&lt;name&gt; holds each
    /// raft item of the application; history.json, when history is included, its releases.
    /// </summary>
    public sealed class ApplicationPackage
    {
        private const string ApplicationFile = "application.json";
        private const string HistoryFile = "history.json";
        private const string RaftFolder = "raft/";

        public string Name { get; init; }
        public string Description { get; init; }
        public string GroupName { get; init; }
        public string ReleaseNumberScheme { get; init; }
        public string BuildNumberScheme { get; init; }
        public string ConfigurationXml { get; init; }
        /// <summary>
        /// Defaults to empty so that Write's loop over the items works on an instance built without
        /// any.
        /// </summary>
        public IReadOnlyList<(RaftItemType Type, string Name, string Content)> RaftItems { get; init; } = [];
        /// <summary>(number, pipeline, name) of each release; null when the package holds no history.</summary>
        public IReadOnlyList<(string Number, string Pipeline, string Name)> Releases { get; init; }
        /// <summary>The version of the package it was read from; null when it was not read from a feed.</summary>
        public string PackageVersion { get; internal set; }

        /// <summary>
        /// Reads the application's stored data, its own raft items and (with history) its releases.
        /// </summary>
        public static async Task<ApplicationPackage> ReadApplicationAsync(int applicationId, bool includeHistory)
        {
            var app = await DB.Applications_GetApplicationAsync(applicationId).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"There is no application with id {applicationId}.");
            var items = new List<(RaftItemType, string, string)>();
            // Every item type is requested, and the loop below narrows the result to this
            // application's own items.
            foreach (var item in await Rafts.RaftItems.GetItemsAsync(new ApplicationId(applicationId), Enum.GetValues<RaftItemType>()).ConfigureAwait(false))
            {
                // Items that don't exist, or whose application id is another one, are left out, so
                // the package holds only what this application itself owns.
                if (item.Exists && item.ApplicationId.Id == applicationId)
                    items.Add((item.RaftItemId.ItemType, item.ItemName, item.Item.ReadAllText()));
            }

            return new ApplicationPackage
            {
                Name = app.Application_Name,
                Description = app.Application_Description,
                GroupName = app.ApplicationGroup_Name,
                ReleaseNumberScheme = app.ReleaseNumber_Scheme_Name,
                BuildNumberScheme = app.BuildNumber_Scheme_Name,
                ConfigurationXml = app.ApplicationConfiguration_Xml,
                RaftItems = items,
                Releases = includeHistory ? DB.Releases_GetReleases(applicationId).Select(r => (r.Release_Number, r.Pipeline_Name, r.Release_Name)).ToList() : null
            };
        }

        /// <summary>
        /// Writes the package: a package named <paramref name="packageName"/> (the application's name when null) at the version,
        /// tagged <paramref name="tag"/> ("template" for an application template).
        /// </summary>
        public void Write(Stream output, string packageName, UniversalPackageVersion version, string tag = "application")
        {
            // leaveOpen is true, so the caller's stream outlives the archive. The archive is
            // disposed when the method returns, which finishes the zip, and only after that may
            // the caller rewind and read the stream.
            using var zip = new ZipArchive(output, ZipArchiveMode.Create, true);
            Add(zip, "upack.json", new JsonObject
            {
                ["name"] = packageName ?? this.Name,
                ["version"] = version.ToString(),
                ["title"] = this.Name,
                ["description"] = this.Description,
                ["tags"] = new JsonArray(tag)
            }.ToJsonString());
            Add(zip, ApplicationFile, new JsonObject
            {
                ["name"] = this.Name,
                ["description"] = this.Description,
                ["group"] = this.GroupName,
                ["releaseNumberScheme"] = this.ReleaseNumberScheme,
                ["buildNumberScheme"] = this.BuildNumberScheme,
                ["configuration"] = this.ConfigurationXml
            }.ToJsonString());
            // The type is concatenated through its enum name, which Read later turns back with
            // Enum.TryParse; a null content becomes an empty entry.
            foreach (var (type, name, content) in this.RaftItems)
                Add(zip, RaftFolder + type + "/" + name, content ?? string.Empty);
            // history.json is written only when history was read, so Read can tell "no history"
            // (null) from "no releases" (empty list).
            if (this.Releases != null)
                Add(zip, HistoryFile, new JsonArray(this.Releases.Select(r => (JsonNode)new JsonObject { ["number"] = r.Number, ["pipeline"] = r.Pipeline, ["name"] = r.Name }).ToArray()).ToJsonString());

            static void Add(ZipArchive zip, string path, string text)
            {
                // UTF-8 without a byte order mark; Read's UTF-8 reader would accept either.
                using var writer = new StreamWriter(zip.CreateEntry(path).Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
        }

        /// <summary>
        /// Reads a package that <see cref="Write"/> wrote; a package without application.json is no application.
        /// </summary>
        public static ApplicationPackage Read(Stream input)
        {
            using var zip = new ZipArchive(input, ZipArchiveMode.Read, true);
            var app = JsonNode.Parse(Text(zip.GetEntry(ApplicationFile) ?? throw new InvalidDataException("The package holds no application (application.json is missing)."))) as JsonObject
                ?? throw new InvalidDataException("application.json is not an object.");
            var items = new List<(RaftItemType, string, string)>();
            // Entries ending in '/' are folder entries and carry no item.
            foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith(RaftFolder, StringComparison.Ordinal) && !e.FullName.EndsWith('/')))
            {
                // Example: "raft/Pipeline/Build" leaves rest "Pipeline/Build"; the slash is at 8,
                // so the type is "Pipeline" and the name is "Build". A deeper path such as
                // "raft/Pipeline/a/b" keeps "a/b" as the name.
                var rest = entry.FullName[RaftFolder.Length..];
                int slash = rest.IndexOf('/');
                // slash > 0 rejects an empty type segment, and entries whose segment isn't a known
                // item type are skipped silently, not treated as errors.
                if (slash > 0 && Enum.TryParse<RaftItemType>(rest[..slash], out var type))
                    items.Add((type, rest[(slash + 1)..], Text(entry)));
            }

            // A history.json that isn't a JSON array yields an empty release list, and non-object
            // elements in it are dropped.
            var history = zip.GetEntry(HistoryFile);
            return new ApplicationPackage
            {
                Name = (string)app["name"] ?? throw new InvalidDataException("application.json names no application."),
                Description = (string)app["description"],
                GroupName = (string)app["group"],
                ReleaseNumberScheme = (string)app["releaseNumberScheme"],
                BuildNumberScheme = (string)app["buildNumberScheme"],
                ConfigurationXml = (string)app["configuration"],
                RaftItems = items,
                Releases = history == null ? null : (JsonNode.Parse(Text(history)) as JsonArray ?? []).OfType<JsonObject>()
                    .Select(r => ((string)r["number"], (string)r["pipeline"], (string)r["name"])).ToList()
            };

            static string Text(ZipArchiveEntry entry)
            {
                using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Creates the application from the package (or writes it into the existing one of that name, as
        /// <paramref name="overwrite"/> says), with its raft items and, with <paramref name="importHistory"/>, its releases;
        /// returns its id.
        /// </summary>
        public async Task<int> ImportAsync(string applicationName, string raftName, OverwriteBehavior overwrite, bool importHistory, string userName, ILogSink log, CancellationToken cancellationToken = default)
        {
            // A blank requested name falls back to the package's own name; otherwise the name is
            // trimmed before it is looked up.
            var name = string.IsNullOrWhiteSpace(applicationName) ? this.Name : applicationName.Trim();
            var existing = await DB.Applications_GetApplicationAsync(applicationName: name).ConfigureAwait(false);
            if (existing != null && overwrite == OverwriteBehavior.RenameRestored)
            {
                // Numbering starts at 2 and takes the first free suffix. Example: with "Shop" and
                // "Shop (2)" taken, the application becomes "Shop (3)". Clearing existing then
                // sends it down the create path.
                int n = 2;
                while (await DB.Applications_GetApplicationAsync(applicationName: $"{name} ({n})").ConfigureAwait(false) != null)
                    n++;
                name = $"{name} ({n})";
                existing = null;
            }

            int applicationId;
            if (existing == null)
            {
                // The group is looked up or created by name; with no group name the application
                // has none.
                int? groupId = string.IsNullOrEmpty(this.GroupName) ? null : DB.Context.Default.ApplicationGroups_GetOrCreateApplicationGroup(this.GroupName);
                // under another name (a clone, a renamed restore) the application's URL slug is made from its own name, not the source's
                var configurationXml = this.ConfigurationXml;
                // Only applies on the create path, and only when the stored configuration parses
                // and has a non-empty slug. Otherwise the XML is stored unchanged.
                if (name != this.Name && ApplicationConfiguration.TryCreate(configurationXml) is { Slug.Length: > 0 } configuration)
                {
                    configuration.Slug = ApplicationConfiguration.GenerateSlug(name);
                    configurationXml = configuration.SerializeToPersistedObjectXml();
                }
                applicationId = (await DB.Applications_CreateApplicationAsync(name, this.ReleaseNumberScheme, this.BuildNumberScheme, groupId, userName, DateTime.UtcNow, null, null,
                    this.Description, configurationXml, string.IsNullOrEmpty(raftName) ? null : raftName).ConfigureAwait(false)).Value;
                log?.Log(MessageLevel.Information, $"Created application {name}.");
            }
            else if (overwrite is OverwriteBehavior.Merge or OverwriteBehavior.DeleteRelatedData)
            {
                applicationId = existing.Application_Id;
                if (overwrite == OverwriteBehavior.DeleteRelatedData)
                {
                    // Only items whose application id matches are deleted. Other items the lookup
                    // returns stay, so package items are written into an application that keeps no
                    // stale ones of its own.
                    foreach (var item in await Rafts.RaftItems.GetItemsAsync(new ApplicationId(applicationId), Enum.GetValues<RaftItemType>()).ConfigureAwait(false))
                    {
                        if (item.ApplicationId.Id == applicationId)
                            await Rafts.RaftItems.DeleteItemAsync(item.RaftItemId).ConfigureAwait(false);
                    }
                    log?.Log(MessageLevel.Information, $"Deleted the raft items of application {name}.");
                }

                // The existing group is kept. The description falls back to the existing one when
                // the package has none, but the schemes and configuration are overwritten even
                // when null.
                await DB.Applications_EditApplicationAsync(applicationId, name, this.Description ?? existing.Application_Description, existing.ApplicationGroup_Id,
                    this.ReleaseNumberScheme, this.BuildNumberScheme, this.ConfigurationXml).ConfigureAwait(false);
            }
            else
            {
                throw new InvalidOperationException($"An application named {name} already exists.");
            }

            // Cleared after the create or edit so the cache does not keep the application as it
            // was before.
            ApplicationCache.Invalidate();
            var app = await DB.Applications_GetApplicationAsync(applicationId).ConfigureAwait(false);
            // The raft is read back from the stored row, which for a new application reflects the
            // raftName passed in; with no raft the default raft is used.
            var raftId = app.Raft_Id is int id ? new RaftId(id, app.Raft_Name) : RaftId.DefaultRaftId;
            // All items go through one source, which is disposed after the last write.
            // Cancellation is checked before each item, so an import cancelled midway leaves the
            // items already written.
            using (var source = new RaftItemSource())
            {
                foreach (var (type, itemName, content) in this.RaftItems)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await source.WriteItemAsync(new RaftItemId(raftId, new ApplicationId(applicationId), type, itemName), content, userName).ConfigureAwait(false);
                    log?.Log(MessageLevel.Debug, $"Wrote {type} {itemName}.");
                }
            }

            if (importHistory && this.Releases != null)
            {
                // Create-or-update keeps a repeated import of the same history from failing on
                // releases that already exist.
                foreach (var (number, pipeline, releaseName) in this.Releases)
                    DB.Releases_CreateOrUpdateRelease(applicationId, number, pipeline, releaseName);
                log?.Log(MessageLevel.Information, $"Imported {this.Releases.Count} releases.");
            }

            return applicationId;
        }

        /// <summary>
        /// Records in the application's settings the package (a template or backup) it was imported from.
        /// </summary>
        internal static async Task RecordImportedPackageAsync(int applicationId, string packageName, string packageVersion)
        {
            // Cleared before the read so the configuration is edited from the current row, and
            // again after the write so later reads see the recorded package.
            ApplicationCache.Invalidate();
            var app = await DB.Applications_GetApplicationAsync(applicationId).ConfigureAwait(false);
            // An application without configuration gets a new one holding only the package name
            // and version.
            var config = app.ApplicationConfiguration ?? new ApplicationConfiguration();
            config.ImportedPackageName = packageName;
            config.ImportedPackageVersion = packageVersion;
            // Name, description and group are passed back unchanged, so only the configuration
            // changes.
            await DB.Applications_EditApplicationAsync(applicationId, app.Application_Name, app.Application_Description, app.ApplicationGroup_Id, configuration_Xml: config.SerializeToPersistedObjectXml()).ConfigureAwait(false);
            ApplicationCache.Invalidate();
        }

        /// <summary>
        /// The feed of the universal package source stored as the secure resource.
        /// </summary>
        internal static UniversalFeedClient GetFeed(int packageSourceId)
        {
            var row = DB.SecureResources_GetSecureResource(packageSourceId) ?? throw new InvalidOperationException($"There is no package source with id {packageSourceId}.");
            // Fails when the XML can't be deserialized or holds some other kind of secure
            // resource; only a universal package source has the feed URL used below.
            if (!Persistence.TryDeserializeFromPersistedObjectXml<SecureResource>(row.Configuration_Xml, out var resource, true) || resource is not UniversalPackageSource source)
                throw new InvalidOperationException($"The secure resource {row.SecureResource_Name} is not a feed of universal packages.");
            return new UniversalFeedClient(new UniversalFeedEndpoint(source.FeedUrl), new DefaultApiTransport { HttpClientFactory = _ => SDK.CreateHttpClient() });
        }
    }
}
