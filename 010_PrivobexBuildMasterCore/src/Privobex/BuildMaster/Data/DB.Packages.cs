/*
 * Lists, creates and deletes the packages attached to a build. The static DB methods forward to
 * Context.Default, whose methods pass their arguments to named routines.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static List<BuildPackages> Packages_GetPackages(int buildId) => Context.Default.Packages_GetPackages(buildId);
    public static Task Packages_CreatePackageAsync(string packageName, string packageSource, string version, int buildId, string packageType)
        => Context.Default.Packages_CreatePackageAsync(packageName, packageSource, version, buildId, packageType);
    public static void Packages_DeletePackage(int packageId) => Context.Default.Packages_DeletePackage(packageId);

    partial class Context
    {
        /// <summary>
        /// Returns the routine's rows as a list, with no further filtering or ordering in C#.
        /// </summary>
        public List<BuildPackages> Packages_GetPackages(int buildId) => this.Rows<BuildPackages>("Packages_GetPackages", buildId);
        /// <summary>Attaches the package to the build; the same version from the same source twice is refused (unique_violation).</summary>
        public Task Packages_CreatePackageAsync(string packageName, string packageSource, string version, int buildId, string packageType)
            => this.CallAsync("Packages_CreatePackage", packageName, packageSource, version, buildId, packageType);
        /// <summary>
        /// Removes one package by its own id, not by build.
        /// </summary>
        public void Packages_DeletePackage(int packageId) => this.Call("Packages_DeletePackage", packageId);
    }
}
