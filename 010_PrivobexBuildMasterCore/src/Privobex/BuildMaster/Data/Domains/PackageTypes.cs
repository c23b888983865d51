/*
 * Package-type letters with their display names, in the order GetValues returns them.
 * FromPackageSource maps a source to its letter by the first interface it implements, in the order
 * NuGet, npm, Maven, PyPI, Universal. A null source throws ArgumentNullException, and any other
 * kind throws ArgumentException.
 */
using System;
using Privobex.Extensions.PackageSources;

namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>
    /// PackageType_Code of a package attached to a build.
    /// </summary>
    public static class PackageTypes
    {
        public const string NuGet = "N";
        /// <summary>
        /// npm's letter is J, so "J" maps to "npm" and "N" maps to "NuGet".
        /// </summary>
        public const string Npm = "J";
        public const string Maven = "M";
        public const string PyPI = "P";
        public const string Universal = "U";

        private static readonly DomainValues values = new((NuGet, "NuGet"), (Npm, "npm"), (Maven, "Maven"), (PyPI, "PyPI"), (Universal, "Universal"));

        public static string[] GetValues() => values.GetValues();
        /// <summary>
        /// Matching ignores case, and an unknown code such as "X" is returned as it is.
        /// </summary>
        public static string GetName(string value) => values.GetName(value);

        /// <summary>The code of the kind of package the source holds.</summary>
        public static string FromPackageSource(IPackageSource source) => source switch
        {
            INuGetPackageSource => NuGet,
            INpmPackageSource => Npm,
            IMavenPackageSource => Maven,
            IPyPiPackageSource => PyPI,
            IUniversalPackageSource => Universal,
            null => throw new ArgumentNullException(nameof(source)),
            _ => throw new ArgumentException($"Package source {source.SourceId} holds no kind of package that can be attached to a build.", nameof(source))
        };
    }
}
