using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.UPack.Net
{
    /// <summary>
    /// Where a universal package feed is: an http(s) URL of a feed's API, or a local folder of .upack files.
    /// </summary>
    public sealed class UniversalFeedEndpoint
    {
        public UniversalFeedEndpoint(string urlOrPath)
        {
            ArgumentException.ThrowIfNullOrEmpty(urlOrPath);
            if (Uri.TryCreate(urlOrPath, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                this.Uri = new Uri(urlOrPath.EndsWith('/') ? urlOrPath : urlOrPath + "/");
            else
                this.LocalPath = Path.GetFullPath(urlOrPath);
        }

        /// <summary>
        /// The feed's API URL (ending in a slash); null for a local folder.
        /// </summary>
        public Uri Uri { get; }
        /// <summary>
        /// The folder of .upack files; null for a feed reached over http.
        /// </summary>
        public string LocalPath { get; }

        public override string ToString() => this.Uri?.ToString() ?? this.LocalPath;
    }

    /// <summary>
    /// How a client reaches a feed over http.
    /// </summary>
    public sealed class DefaultApiTransport
    {
        public Func<Uri, HttpClient> HttpClientFactory { get; set; }

        internal HttpClient CreateHttpClient(Uri uri) => this.HttpClientFactory?.Invoke(uri) ?? new HttpClient();
    }

    /// <summary>
    /// A package version as a feed lists it, from its metadata (upack.json).
    /// </summary>
    public sealed class RemoteUniversalPackageVersion(UniversalPackageId fullName, UniversalPackageVersion version, string title, string description, string icon, IReadOnlyList<string> tags)
    {
        public UniversalPackageId FullName { get; } = fullName;
        public string Group => this.FullName.Group;
        public string Name => this.FullName.Name;
        public UniversalPackageVersion Version { get; } = version;
        public string Title { get; } = title;
        public string Description { get; } = description;
        public string Icon { get; } = icon;
        public IReadOnlyList<string> Tags { get; } = tags ?? [];

        /// <summary>
        /// Reads a metadata object; null when it names no package or no valid version.
        /// </summary>
        internal static RemoteUniversalPackageVersion TryRead(JsonObject metadata)
        {
            var name = Text(metadata, "name");
            var version = UniversalPackageVersion.TryParse(Text(metadata, "version"));
            if (string.IsNullOrEmpty(name) || version == null)
                return null;

            var tags = (metadata["tags"] as JsonArray)?.Select(t => t?.GetValueKind() == JsonValueKind.String ? t.GetValue<string>() : null).Where(t => t != null).ToList();
            return new RemoteUniversalPackageVersion(new UniversalPackageId(Text(metadata, "group"), name), version, Text(metadata, "title"), Text(metadata, "description"), Text(metadata, "icon"), tags);

            static string Text(JsonObject o, string property) => o[property] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
        }
    }

    /// <summary>
    /// Lists the package versions of a universal package feed: over http (GET versions?group=&amp;name=&amp;count=),
    /// or from the metadata (upack.json) inside the .upack files of a local folder.
    /// </summary>
    public sealed class UniversalFeedClient
    {
        private readonly UniversalFeedEndpoint endpoint;
        private readonly DefaultApiTransport transport;

        public UniversalFeedClient(UniversalFeedEndpoint endpoint, DefaultApiTransport transport = null)
        {
            this.endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            this.transport = transport ?? new DefaultApiTransport();
        }
        public UniversalFeedClient(string urlOrPath) : this(new UniversalFeedEndpoint(urlOrPath))
        {
        }

        /// <summary>
        /// The versions of the package, the newest first, at most <paramref name="maxCount"/>; every package's with no
        /// id. A group of "*" matches any group and an empty name any name.
        /// </summary>
        public async Task<IReadOnlyList<RemoteUniversalPackageVersion>> ListPackageVersionsAsync(UniversalPackageId id = null, bool includeFileList = false, int? maxCount = null, CancellationToken cancellationToken = default)
        {
            IEnumerable<RemoteUniversalPackageVersion> versions;
            if (this.endpoint.Uri != null)
            {
                var query = new List<string>();
                if (id != null && id.Group != "*")
                    query.Add("group=" + Uri.EscapeDataString(id.Group));
                if (!string.IsNullOrEmpty(id?.Name))
                    query.Add("name=" + Uri.EscapeDataString(id.Name));
                if (maxCount != null)
                    query.Add("count=" + maxCount.Value);
                if (includeFileList)
                    query.Add("includeFileList=true");

                using var client = this.transport.CreateHttpClient(this.endpoint.Uri);
                using var response = await client.GetAsync(new Uri(this.endpoint.Uri, "versions" + (query.Count > 0 ? "?" + string.Join("&", query) : "")), cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var array = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)) as JsonArray ?? [];
                versions = array.OfType<JsonObject>().Select(RemoteUniversalPackageVersion.TryRead).Where(v => v != null);
            }
            else
            {
                versions = this.ReadLocalVersions(cancellationToken).ToList();
            }

            var matching = versions
                .Where(v => id == null || ((id.Group == "*" || string.Equals(v.Group, id.Group, StringComparison.OrdinalIgnoreCase)) && (id.Name.Length == 0 || string.Equals(v.Name, id.Name, StringComparison.OrdinalIgnoreCase))))
                .OrderByDescending(v => v.Version);

            return (maxCount == null ? matching : matching.Take(maxCount.Value)).ToList();
        }

        /// <summary>
        /// The newest version of each package whose group or name holds the term (every package for an empty term),
        /// in name order: over http GET search?term=, or from a local folder's metadata.
        /// </summary>
        public async Task<IReadOnlyList<RemoteUniversalPackageVersion>> SearchPackagesAsync(string term, CancellationToken cancellationToken = default)
        {
            IEnumerable<RemoteUniversalPackageVersion> versions;
            if (this.endpoint.Uri != null)
            {
                using var client = this.transport.CreateHttpClient(this.endpoint.Uri);
                using var response = await client.GetAsync(new Uri(this.endpoint.Uri, "search?term=" + Uri.EscapeDataString(term ?? string.Empty)), cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var array = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)) as JsonArray ?? [];
                versions = array.OfType<JsonObject>().Select(RemoteUniversalPackageVersion.TryRead).Where(v => v != null);
            }
            else
            {
                versions = this.ReadLocalVersions(cancellationToken)
                    .Where(v => string.IsNullOrEmpty(term) || v.FullName.ToString().Contains(term, StringComparison.OrdinalIgnoreCase));
            }

            return versions
                .GroupBy(v => v.FullName)
                .Select(g => g.MaxBy(v => v.Version))
                .OrderBy(v => v.FullName)
                .ToList();
        }

        /// <summary>
        /// The package file of the version: over http GET download/group/name/version, or the .upack file of a local
        /// folder whose metadata names it; null when the feed has no such version.
        /// </summary>
        public async Task<Stream> GetPackageStreamAsync(UniversalPackageId id, UniversalPackageVersion version, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(id);
            ArgumentNullException.ThrowIfNull(version);
            if (this.endpoint.Uri != null)
            {
                using var client = this.transport.CreateHttpClient(this.endpoint.Uri);
                var path = "download/" + string.Join("/", id.ToString().Split('/').Select(Uri.EscapeDataString)) + "/" + Uri.EscapeDataString(version.ToString());
                var response = await client.GetAsync(new Uri(this.endpoint.Uri, path), cancellationToken).ConfigureAwait(false);
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    response.Dispose();
                    return null;
                }

                response.EnsureSuccessStatusCode();
                var buffer = new MemoryStream();
                await response.Content.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
                response.Dispose();
                buffer.Position = 0;
                return buffer;
            }

            var file = this.FindLocalFile(id, version, cancellationToken);
            return file == null ? null : File.OpenRead(file);
        }

        /// <summary>
        /// Adds a package file to the feed: over http PUT upload, or copied into a local folder as group.name.version.upack.
        /// </summary>
        public async Task UploadPackageAsync(Stream package, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(package);
            if (this.endpoint.Uri != null)
            {
                using var client = this.transport.CreateHttpClient(this.endpoint.Uri);
                using var content = new StreamContent(package);
                using var response = await client.PutAsync(new Uri(this.endpoint.Uri, "upload"), content, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return;
            }

            var buffer = new MemoryStream();
            await package.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
            RemoteUniversalPackageVersion metadata;
            using (var zip = new ZipArchive(new MemoryStream(buffer.ToArray()), ZipArchiveMode.Read))
            {
                using var stream = zip.GetEntry("upack.json")?.Open() ?? throw new InvalidDataException("The package has no upack.json.");
                metadata = (JsonNode.Parse(stream) is JsonObject o ? RemoteUniversalPackageVersion.TryRead(o) : null)
                    ?? throw new InvalidDataException("The package's upack.json names no package or no valid version.");
            }

            Directory.CreateDirectory(this.endpoint.LocalPath);
            var name = (metadata.Group.Length > 0 ? metadata.Group.Replace('/', '.') + "." : "") + metadata.Name + "." + metadata.Version + ".upack";
            await File.WriteAllBytesAsync(Path.Combine(this.endpoint.LocalPath, name), buffer.ToArray(), cancellationToken).ConfigureAwait(false);
        }

        private string FindLocalFile(UniversalPackageId id, UniversalPackageVersion version, CancellationToken cancellationToken)
        {
            if (!Directory.Exists(this.endpoint.LocalPath))
                return null;

            foreach (var file in Directory.EnumerateFiles(this.endpoint.LocalPath, "*.upack"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var v = ReadLocalFile(file);
                if (v != null && v.FullName.Equals(id) && v.Version.Equals(version))
                    return file;
            }

            return null;
        }

        /// <summary>
        /// Every package version of the feed, in the feed's order.
        /// </summary>
        public async IAsyncEnumerable<RemoteUniversalPackageVersion> EnumeratePackageVersionsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (this.endpoint.Uri != null)
            {
                foreach (var v in await this.ListPackageVersionsAsync(null, false, null, cancellationToken).ConfigureAwait(false))
                    yield return v;
            }
            else
            {
                foreach (var v in this.ReadLocalVersions(cancellationToken))
                    yield return v;
            }
        }

        /// <summary>
        /// The metadata of the .upack files in the folder; files that are not packages are skipped.
        /// </summary>
        private IEnumerable<RemoteUniversalPackageVersion> ReadLocalVersions(CancellationToken cancellationToken)
        {
            if (!Directory.Exists(this.endpoint.LocalPath))
                yield break;

            foreach (var file in Directory.EnumerateFiles(this.endpoint.LocalPath, "*.upack"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var version = ReadLocalFile(file);
                if (version != null)
                    yield return version;
            }
        }

        private static RemoteUniversalPackageVersion ReadLocalFile(string file)
        {
            try
            {
                using var zip = ZipFile.OpenRead(file);
                var entry = zip.GetEntry("upack.json");
                if (entry == null)
                    return null;

                using var stream = entry.Open();
                return JsonNode.Parse(stream) is JsonObject metadata ? RemoteUniversalPackageVersion.TryRead(metadata) : null;
            }
            catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException)
            {
                return null;
            }
        }
    }
}
