using System.ComponentModel;
using Privobex.Documentation;
using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;

namespace Privobex.Extensions.PackageSources
{
    /// <summary>
    /// A feed of universal packages: the http(s) URL of a feed's API, or a local folder of .upack files.
    /// </summary>
    [DisplayName("Universal Package Feed")]
    public sealed class UniversalPackageSource : SecureResource, IUniversalPackageSource
    {
        [Persistent]
        public string FeedUrl { get; set; }

        public PackageSourceId SourceId => new(this.FeedUrl);

        public override RichDescription GetDescription() => new("Universal packages at ", new Hilite(this.FeedUrl));

        public string GetViewPackageUrl(string packageName, string version) => null;
    }

    /// <summary>
    /// A NuGet feed: the URL of its service index (v3) or API (v2), or a local folder of .nupkg files.
    /// </summary>
    [DisplayName("NuGet Feed")]
    public sealed class NuGetPackageSource : SecureResource, INuGetPackageSource
    {
        [Persistent]
        public string FeedUrl { get; set; }

        public PackageSourceId SourceId => new(this.FeedUrl);

        public override RichDescription GetDescription() => new("NuGet packages at ", new Hilite(this.FeedUrl));

        public string GetViewPackageUrl(string packageName, string version) => null;
    }
}
