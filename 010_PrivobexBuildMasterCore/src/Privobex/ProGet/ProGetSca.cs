using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Privobex.ProGet
{
    /// <summary>
    /// A package URL (pkg:type/namespace/name@version?qualifiers#subpath) split into its type, name (with its
    /// namespace) and version.
    /// </summary>
    public sealed record PackageUrl(string PackageType, string PackageName, string PackageVersion)
    {
        /// <summary>The parts of the package URL; null when it is none.</summary>
        public static PackageUrl TryParse(string purl)
        {
            if (string.IsNullOrEmpty(purl) || !purl.StartsWith("pkg:", StringComparison.OrdinalIgnoreCase))
                return null;

            var rest = purl[4..];
            int cut = rest.IndexOfAny(['?', '#']);
            if (cut >= 0)
                rest = rest[..cut];
            int slash = rest.IndexOf('/');
            if (slash <= 0)
                return null;

            var type = rest[..slash].ToLowerInvariant();
            var path = rest[(slash + 1)..];
            int at = path.LastIndexOf('@');
            var version = at >= 0 ? Uri.UnescapeDataString(path[(at + 1)..]) : string.Empty;
            var name = string.Join("/", (at >= 0 ? path[..at] : path).Split('/').Select(Uri.UnescapeDataString));
            return name.Length == 0 ? null : new PackageUrl(type, name, version);
        }
    }

    /// <summary>What the server's policies say of a package: Compliant, Warn, Noncompliant or Inconclusive, and why.</summary>
    public sealed record ProGetCompliance(string Result, string Detail);

    /// <summary>A package that a build of a project uses, as the server's SCA API lists it.</summary>
    public sealed class ProGetBuildPackage(string purl, ProGetCompliance compliance)
    {
        public string PUrl { get; } = purl;
        public ProGetCompliance Compliance { get; } = compliance ?? new ProGetCompliance(null, null);

        public PackageUrl ParsePurl() => PackageUrl.TryParse(this.PUrl);
        public bool IsWarn() => string.Equals(this.Compliance.Result, "Warn", StringComparison.OrdinalIgnoreCase);
        public bool IsNoncompliant() => string.Equals(this.Compliance.Result, "Noncompliant", StringComparison.OrdinalIgnoreCase);

        internal static ProGetBuildPackage Read(JsonObject o) => new(
            (string)o["purl"],
            o["compliance"] is JsonObject c ? new ProGetCompliance((string)c["result"], (string)c["detail"]) : null);
    }

    /// <summary>An issue the server raised on a package of a build (a vulnerability or licence problem).</summary>
    public sealed record ProGetBuildIssue(string PUrl, string Number, string Title, bool Resolved)
    {
        internal static ProGetBuildIssue Read(JsonObject o) => new((string)o["purl"], (string)o["number"], (string)o["title"], (bool?)o["resolved"] ?? false);
    }

    /// <summary>A build of a project as the server's SCA API describes it, with its packages.</summary>
    public sealed class ProGetBuild(string project, string version, string viewBuildUrl, IReadOnlyList<ProGetBuildPackage> packages)
    {
        public string Project { get; } = project;
        public string Version { get; } = version;
        /// <summary>The server's page of the build.</summary>
        public string ViewBuildUrl { get; } = viewBuildUrl;
        public IReadOnlyList<ProGetBuildPackage> Packages { get; } = packages;

        internal static ProGetBuild Read(JsonObject o) => new(
            (string)o["project"],
            (string)o["version"],
            (string)o["viewBuildUrl"],
            (o["packages"] as JsonArray)?.OfType<JsonObject>().Select(ProGetBuildPackage.Read).ToList());
    }
}
