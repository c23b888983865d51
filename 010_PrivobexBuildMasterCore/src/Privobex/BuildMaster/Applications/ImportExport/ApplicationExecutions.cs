using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.Serialization;
using Privobex.UPack;

namespace Privobex.BuildMaster.Applications.ImportExport
{
    /// <summary>
    /// Creates an application from an application package of a universal package source (restore, a template or a
    /// sample): the package's newest version when no version is given.
    /// </summary>
    public sealed class ImportApplicationExecution : GeneralExecution
    {
        private IUserDirectoryUser createdByUser;
        private string createdByUserName;

        /// <summary>The new application's name; the name in the package when empty.</summary>
        [Persistent] public string ApplicationName { get; set; }
        [Persistent] public int? PackageSourceId { get; set; }
        [Persistent] public string PackageName { get; set; }
        [Persistent] public string PackageVersion { get; set; }
        [Persistent] public string RaftName { get; set; }
        [Persistent] public OverwriteBehavior OverwriteBehavior { get; set; }
        [Persistent] public bool ImportHistory { get; set; }
        [Persistent] public bool CreateMissingEnvironments { get; set; }
        public IUserDirectoryUser CreatedByUser { get => this.createdByUser; set { this.createdByUser = value; this.createdByUserName = value?.Name; } }
        [Persistent] public string CreatedByUserName { get => this.createdByUserName; set => this.createdByUserName = value; }

        public override async Task ExecuteAsync(IGeneralExecutionContext context)
        {
            var package = await ApplicationPackageFeed.DownloadAsync(this.PackageSourceId, this.PackageName, this.PackageVersion, context).ConfigureAwait(false);
            var id = await package.ImportAsync(this.ApplicationName, this.RaftName, this.OverwriteBehavior, this.ImportHistory, this.CreatedByUserName, context.Log, context.CancellationToken).ConfigureAwait(false);
            await ApplicationPackage.RecordImportedPackageAsync(id, this.PackageName, package.PackageVersion).ConfigureAwait(false);
            context.Log.Log(MessageLevel.Information, $"Application {package.Name} imported (id {id}).");
        }
    }

    /// <summary>
    /// Writes applications as application packages, to a universal package source or as .upack files in a folder.
    /// </summary>
    public sealed class ExportApplicationExecution : GeneralExecution
    {
        [Persistent] public int[] ApplicationIds { get; set; } = [];
        [Persistent] public int? PackageSourceId { get; set; }
        /// <summary>The package name; each application's own name when null.</summary>
        [Persistent] public string PackageName { get; set; }
        [Persistent] public string PackageVersion { get; set; }
        [Persistent] public string OutputDirectory { get; set; }
        [Persistent] public bool IncludeHistory { get; set; }

        public override async Task ExecuteAsync(IGeneralExecutionContext context)
        {
            var version = ApplicationPackageFeed.ParseVersion(this.PackageVersion);
            var feed = string.IsNullOrEmpty(this.OutputDirectory) ? ApplicationPackage.GetFeed(this.PackageSourceId ?? throw new InvalidOperationException("No package source or output folder is given.")) : null;
            foreach (var applicationId in this.ApplicationIds ?? [])
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                var package = await ApplicationPackage.ReadApplicationAsync(applicationId, this.IncludeHistory).ConfigureAwait(false);
                var name = this.PackageName ?? ApplicationPackageFeed.ToPackageName(package.Name);
                using var buffer = new MemoryStream();
                package.Write(buffer, name, version);
                buffer.Position = 0;
                if (feed != null)
                {
                    await feed.UploadPackageAsync(buffer, context.CancellationToken).ConfigureAwait(false);
                }
                else
                {
                    Directory.CreateDirectory(this.OutputDirectory);
                    await File.WriteAllBytesAsync(Path.Combine(this.OutputDirectory, $"{name}.{version}.upack"), buffer.ToArray(), context.CancellationToken).ConfigureAwait(false);
                }

                context.Log.Log(MessageLevel.Information, $"Exported application {package.Name} as {name} {version}.");
            }
        }
    }

    /// <summary>
    /// The package sources and versions that application packages come from.
    /// </summary>
    internal static partial class ApplicationPackageFeed
    {
        /// <summary>
        /// The package version; the newest one when <paramref name="version"/> is empty.
        /// </summary>
        public static async Task<ApplicationPackage> DownloadAsync(int? packageSourceId, string packageName, string version, IGeneralExecutionContext context)
        {
            var feed = ApplicationPackage.GetFeed(packageSourceId ?? throw new InvalidOperationException("No package source is given."));
            var id = UniversalPackageId.Parse(packageName);
            var packageVersion = string.IsNullOrWhiteSpace(version)
                ? (await feed.ListPackageVersionsAsync(id, false, 1, context.CancellationToken).ConfigureAwait(false)).FirstOrDefault()?.Version
                : ParseVersion(version);
            using var stream = packageVersion == null ? null : await feed.GetPackageStreamAsync(id, packageVersion, context.CancellationToken).ConfigureAwait(false);
            if (stream == null)
                throw new InvalidOperationException($"The package source has no package {id} {version}.");

            context.Log.Log(MessageLevel.Information, $"Downloaded {id} {packageVersion}.");
            var package = ApplicationPackage.Read(stream);
            package.PackageVersion = packageVersion.ToString();
            return package;
        }

        /// <summary>
        /// The version as a package version; the numbers may have leading zeros (yyMM.dd.minutes of the backup pages).
        /// </summary>
        public static UniversalPackageVersion ParseVersion(string version)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(version);
            return UniversalPackageVersion.Parse(LeadingZerosRegex().Replace(version.Trim(), "$1"));
        }

        /// <summary>
        /// A package name from an application name: characters a package name may not hold become hyphens.
        /// </summary>
        public static string ToPackageName(string applicationName) => InvalidNameCharsRegex().Replace(applicationName, "-");

        [GeneratedRegex(@"(?<=^|\.)0+(\d+)(?=\.|$|-|\+)")]
        private static partial Regex LeadingZerosRegex();
        [GeneratedRegex(@"[^A-Za-z0-9._-]")]
        private static partial Regex InvalidNameCharsRegex();
    }
}
