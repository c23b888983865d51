using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensions.PackageSources;
using Privobex.Serialization;
using Privobex.UPack.Net;

namespace Privobex.BuildMaster.Packages
{
    /// <summary>
    /// A client of a package source that is a feed of universal packages; the "Templates" source is the global one
    /// that application templates come from.
    /// </summary>
    public sealed class ProGetClient
    {
        public const string TemplatesSourceName = "Templates";
        /// <summary>
        /// The feed a "Templates" source is made for when none is configured.
        /// </summary>
        public const string DefaultTemplatesFeedUrl = "https://packages.example/upack/BuildMasterTemplates/";
        /// <summary>
        /// The SecureResources.ResourceType_Code of package sources (the applications API looks them up by it).
        /// </summary>
        private const string PackageSourceTypeCode = "G";

        private ProGetClient(SdkResourceSource packageSourceData, UniversalPackageSource source)
        {
            this.PackageSourceData = packageSourceData;
            this.UpackFeed = CreateFeedClient(source);
        }

        public SdkResourceSource PackageSourceData { get; }
        public UniversalFeedClient UpackFeed { get; }

        /// <summary>
        /// The client of the global "Templates" source; null when there is none or it is no feed of universal packages.
        /// </summary>
        public static Task<ProGetClient> TryCreateTemplatesSourceAsync()
        {
            var info = SDK.GetPackageSources()
                .FirstOrDefault(s => s.ResourceInfo.ApplicationId == null && string.Equals(s.ResourceInfo.Name, TemplatesSourceName, StringComparison.OrdinalIgnoreCase));
            var source = info == null ? null : SecureResource.TryCreate(SecureResourceType.Any, info.ResourceInfo.QualifiedName, null) as UniversalPackageSource;
            return Task.FromResult(source == null ? null : new ProGetClient(info, source));
        }

        /// <summary>
        /// Creates the global "Templates" source, pointed at the default templates feed, when there is none.
        /// </summary>
        public static async Task EnsureTemplatesSourceAsync()
        {
            if (await DB.SecureResources_GetSecureResourceByNameAsync(TemplatesSourceName, null).ConfigureAwait(false) != null)
                return;

            var source = new UniversalPackageSource { FeedUrl = DefaultTemplatesFeedUrl };
            await DB.SecureResources_CreateOrUpdateSecureResourceAsync(TemplatesSourceName, "Application templates", null, PackageSourceTypeCode, source.SerializeToPersistedObjectXml()).ConfigureAwait(false);
        }

        internal static UniversalFeedClient CreateFeedClient(UniversalPackageSource source)
        {
            return new UniversalFeedClient(
                new UniversalFeedEndpoint(source.FeedUrl),
                new DefaultApiTransport { HttpClientFactory = _ => SDK.CreateHttpClient() }
            );
        }
    }

    /// <summary>
    /// The client of the feed that a stored secure resource names, read straight from its row.
    /// </summary>
    public sealed class DecrepitProGetClient
    {
        public DecrepitProGetClient(Data.Tables.SecureResources resource)
        {
            ArgumentNullException.ThrowIfNull(resource);
            if (!Persistence.TryDeserializeFromPersistedObjectXml<SecureResource>(resource.Configuration_Xml, out var instance, true) || instance is not UniversalPackageSource source)
                throw new InvalidOperationException($"The secure resource \"{resource.SecureResource_Name}\" is not a feed of universal packages.");

            this.UpackFeed = ProGetClient.CreateFeedClient(source);
        }

        public UniversalFeedClient UpackFeed { get; }
    }
}
