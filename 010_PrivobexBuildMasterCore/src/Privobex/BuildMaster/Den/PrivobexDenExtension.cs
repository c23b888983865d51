using Privobex.UPack.Net;

namespace Privobex.BuildMaster.Den
{
    /// <summary>
    /// An extension as an extension feed lists it: one version of one package.
    /// </summary>
    public sealed class PrivobexDenExtension
    {
        private PrivobexDenExtension(RemoteUniversalPackageVersion package, ExtensionVersion version)
        {
            this.Package = package;
            this.Version = version;
        }

        public string Group => this.Package.Group;
        public string Name => this.Package.Name;
        /// <summary>
        /// The display name; the package name when the package gives no title.
        /// </summary>
        public string Title => string.IsNullOrWhiteSpace(this.Package.Title) ? this.Package.Name : this.Package.Title;
        public string Description => this.Package.Description;
        public string IconUrl => this.Package.Icon;
        public ExtensionVersion Version { get; }

        internal RemoteUniversalPackageVersion Package { get; }

        /// <summary>
        /// Takes a feed's package version as an extension; false when it has no name or its version isn't an extension version.
        /// </summary>
        public static bool TryCreate(RemoteUniversalPackageVersion package, out PrivobexDenExtension extension)
        {
            extension = null;
            if (string.IsNullOrEmpty(package?.Name))
                return false;

            var version = ExtensionVersion.TryParse(package.Version?.ToString());
            if (version == null)
                return false;

            extension = new PrivobexDenExtension(package, version);
            return true;
        }
    }
}
