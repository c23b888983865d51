using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;

namespace Privobex.Extensions.PackageSources
{
    public enum PackageSourceIdFormat
    {
        /// <summary>
        /// "name": the secure resource of that name.
        /// </summary>
        SecureResource,
        /// <summary>
        /// "credentials::feed": a feed of the ProGet server that the named ProGet credentials reach.
        /// </summary>
        ProGetClassic,
        /// <summary>
        /// An http(s) URL of a feed.
        /// </summary>
        Url
    }

    /// <summary>
    /// Names a package source as package records store it (PackageSource_Name).
    /// </summary>
    public sealed class PackageSourceId : IEquatable<PackageSourceId>
    {
        private readonly string text;

        public PackageSourceId(string text)
        {
            ArgumentException.ThrowIfNullOrEmpty(text);
            this.text = text;
            this.Format = text.Contains("://", StringComparison.Ordinal) ? PackageSourceIdFormat.Url
                : text.Contains("::", StringComparison.Ordinal) ? PackageSourceIdFormat.ProGetClassic
                : PackageSourceIdFormat.SecureResource;
        }

        public PackageSourceIdFormat Format { get; }

        public bool Equals(PackageSourceId other) => other is not null && string.Equals(this.text, other.text, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => this.Equals(obj as PackageSourceId);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.text);
        public override string ToString() => this.text;
    }

    /// <summary>
    /// A source packages are published to and read from; the kinds of package it holds are told by the interfaces
    /// it implements (<see cref="INuGetPackageSource"/>...).
    /// </summary>
    public interface IPackageSource
    {
        PackageSourceId SourceId { get; }
        /// <summary>
        /// The page that shows the package version; null when the source has none.
        /// </summary>
        string GetViewPackageUrl(string packageName, string version);
    }

    public interface INuGetPackageSource : IPackageSource
    {
    }
    public interface INpmPackageSource : IPackageSource
    {
    }
    public interface IMavenPackageSource : IPackageSource
    {
    }
    public interface IPyPiPackageSource : IPackageSource
    {
    }
    public interface IUniversalPackageSource : IPackageSource
    {
    }

    /// <summary>
    /// Finds package sources: the secure resources of the context that are package sources.
    /// </summary>
    public static class AhPackages
    {
        public static async IAsyncEnumerable<IPackageSource> GetPackageSourcesAsync(ICredentialResolutionContext context, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            foreach (var info in SDK.GetSecureResources(new ResourceResolutionContext(context?.ApplicationId, context?.EnvironmentId)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (info.InstanceType != null && typeof(IPackageSource).IsAssignableFrom(info.InstanceType)
                    && SecureResource.TryCreate(SecureResourceType.Any, info.QualifiedName, new ResourceResolutionContext(context?.ApplicationId, context?.EnvironmentId)) is IPackageSource source)
                {
                    yield return source;
                }
            }

            await Task.CompletedTask.ConfigureAwait(false);
        }

        /// <summary>
        /// The package source the id names in the context; null when there is none.
        /// </summary>
        public static async ValueTask<IPackageSource> GetPackageSourceAsync(PackageSourceId id, ICredentialResolutionContext context, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(id);
            return await GetPackageSourcesAsync(context, cancellationToken).FirstOrDefaultAsync(s => s.SourceId.Equals(id), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A source of asset directories (files kept in folders); a secure resource that is one implements this.
    /// </summary>
    public interface IAssetDirectorySource
    {
        /// <summary>
        /// The name of the asset directory the source reaches.
        /// </summary>
        string AssetDirectoryName { get; }
    }

    /// <summary>
    /// Names an asset directory source: the secure resource of that name.
    /// </summary>
    public sealed class AssetSourceId(string resourceName, string assetDirectoryName)
    {
        private readonly string resourceName = resourceName ?? throw new ArgumentNullException(nameof(resourceName));

        public string GetAssetDirectoryName() => assetDirectoryName;

        public static async IAsyncEnumerable<AssetSourceId> GetAllAssetSourcesAsync(ICredentialResolutionContext context = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            foreach (var info in SDK.GetSecureResources(context == null ? null : new ResourceResolutionContext(context.ApplicationId, context.EnvironmentId)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (info.InstanceType != null && typeof(IAssetDirectorySource).IsAssignableFrom(info.InstanceType)
                    && SecureResource.TryCreate(SecureResourceType.Any, info.QualifiedName, new ResourceResolutionContext(info.ApplicationId)) is IAssetDirectorySource source)
                {
                    yield return new AssetSourceId(info.QualifiedName, source.AssetDirectoryName);
                }
            }

            await Task.CompletedTask.ConfigureAwait(false);
        }

        public override string ToString() => this.resourceName;
    }
}
