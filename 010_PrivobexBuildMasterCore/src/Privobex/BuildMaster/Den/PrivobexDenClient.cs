/*
 * Lists and downloads extension packages from a feed given as a URL or as a local path.
 * GetExtensionsAsync enumerates every package version, keeps the ones TryCreate accepts and can
 * reduce them to the newest per group and name. DownloadFileAsync fetches the package over HTTP
 * when the endpoint has a URI; otherwise it searches the local folder for a matching .upack. In
 * both cases it writes to a temporary file and then moves it into place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Privobex.UPack.Net;

namespace Privobex.BuildMaster.Den
{
    /// <summary>
    /// Reads the extensions of an extension feed (a universal package feed over http, or a local folder of .upack files)
    /// and downloads their packages.
    /// </summary>
    public sealed class PrivobexDenClient
    {
        private readonly UniversalFeedEndpoint endpoint;

        public PrivobexDenClient(string feedUrl)
        {
            this.endpoint = new UniversalFeedEndpoint(feedUrl);
        }

        public string FeedUrl => this.endpoint.ToString();

        /// <summary>
        /// The extensions of the feed; without <paramref name="includePreviewVersions"/> prerelease versions are left out,
        /// and with <paramref name="latestVersionOnly"/> only the newest version of each extension is given.
        /// </summary>
        public async Task<IReadOnlyList<PrivobexDenExtension>> GetExtensionsAsync(bool includePreviewVersions, bool latestVersionOnly, CancellationToken cancellationToken = default)
        {
            var client = new UniversalFeedClient(this.endpoint);
            var extensions = new List<PrivobexDenExtension>();
            await foreach (var package in client.EnumeratePackageVersionsAsync(cancellationToken).ConfigureAwait(false))
            {
                // Packages without a name or with an unparseable version are dropped here, so they
                // never appear in the list.
                if (PrivobexDenExtension.TryCreate(package, out var extension) && (includePreviewVersions || extension.Version.Prerelease == null))
                    extensions.Add(extension);
            }

            if (latestVersionOnly)
            {
                // Group and name are matched case-insensitively, with a null group taken as empty.
                // OrderByDescending uses ExtensionVersion's ordering, so a release wins over its
                // prereleases: 2.0.0 over 2.0.0-rc.1.
                return extensions
                    .GroupBy(e => (e.Group ?? string.Empty, e.Name), new GroupNameComparer())
                    .Select(g => g.OrderByDescending(e => e.Version).First())
                    .ToList();
            }

            return extensions;
        }

        /// <summary>
        /// Saves the extension's package as «name».upack in <paramref name="targetDirectory"/>, replacing an older file.
        /// </summary>
        public async Task DownloadFileAsync(PrivobexDenExtension extension, string targetDirectory, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(extension);
            Directory.CreateDirectory(targetDirectory);
            // The file is named after the extension's name alone, so extensions of the same name
            // in different groups write to the same file.
            var targetPath = Path.Combine(targetDirectory, extension.Name + ".upack");
            // The target is replaced only after the whole package has been written to this
            // temporary path.
            var tempPath = targetPath + ".download";

            if (this.endpoint.Uri != null)
            {
                // Group segments are escaped one by one so that its slashes stay path separators.
                // For example, group "a/b c", name "x" and version 1.0.0 give
                // "download/a/b%20c/x/1.0.0". The version is the feed's own string, not the parsed
                // ExtensionVersion.
                var relative = "download/" + (string.IsNullOrEmpty(extension.Group) ? "" : string.Join("/", extension.Group.Split('/').Select(Uri.EscapeDataString)) + "/")
                    + Uri.EscapeDataString(extension.Name) + "/" + Uri.EscapeDataString(extension.Package.Version.ToString());
                using var client = new HttpClient();
                // ResponseHeadersRead lets the body stream into the file instead of being buffered
                // in memory first.
                using var response = await client.GetAsync(new Uri(this.endpoint.Uri, relative), HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                // A failed status throws before any file is created.
                response.EnsureSuccessStatusCode();
                using (var output = File.Create(tempPath))
                    await response.Content.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                var source = FindLocalPackage(this.endpoint.LocalPath, extension)
                    ?? throw new FileNotFoundException($"Package {extension.Name} {extension.Version} was not found in {this.endpoint.LocalPath}.");
                File.Copy(source, tempPath, true);
            }

            // Overwrite is true, so an existing package file of the same name is replaced.
            File.Move(tempPath, targetPath, true);
        }

        private static string FindLocalPackage(string folder, PrivobexDenExtension extension)
        {
            if (!Directory.Exists(folder))
                return null;

            // Files are checked in enumeration order, and the first one that matches is returned.
            foreach (var file in Directory.EnumerateFiles(folder, "*.upack"))
            {
                try
                {
                    // Files that aren't readable zips, or that hold bad JSON, are skipped by the
                    // catch below and not reported.
                    using var zip = ZipFile.OpenRead(file);
                    using var stream = zip.GetEntry("upack.json")?.Open();
                    if (stream == null || JsonNode.Parse(stream) is not JsonObject metadata)
                        continue;

                    // Versions are compared as ExtensionVersion, not as text, so a package marked
                    // "1.2" matches 1.2.0.
                    if (string.Equals((string)metadata["name"], extension.Name, StringComparison.OrdinalIgnoreCase)
                        && string.Equals((string)metadata["group"] ?? "", extension.Group ?? "", StringComparison.OrdinalIgnoreCase)
                        && ExtensionVersion.TryParse((string)metadata["version"]) == extension.Version)
                        return file;
                }
                catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException or IOException or InvalidOperationException)
                {
                }
            }

            return null;
        }

        private sealed class GroupNameComparer : IEqualityComparer<(string group, string name)>
        {
            public bool Equals((string group, string name) x, (string group, string name) y) => StringComparer.OrdinalIgnoreCase.Equals(x.group, y.group) && StringComparer.OrdinalIgnoreCase.Equals(x.name, y.name);
            /// <summary>
            /// Each part is hashed with the same case-insensitive comparer that Equals uses, so
            /// keys that are equal always hash alike.
            /// </summary>
            public int GetHashCode((string group, string name) obj) => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.group), StringComparer.OrdinalIgnoreCase.GetHashCode(obj.name));
        }
    }
}
