/*
 * Checks two package helpers. One is a feed client kept in a local folder, which uploads, searches
 * and downloads packages. The other is the parser that splits package URLs into type, name and
 * version. The feed test writes three application packages to a fresh temporary folder and deletes
 * the folder at the end.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications.ImportExport;
using Privobex.ProGet;
using Privobex.UPack;
using Privobex.UPack.Net;
using Xunit;

namespace BuildMaster.Core.Tests.Sdk;

/// <summary>Feeds in a folder (the package pickers' searches, uploads and downloads) and package URLs of the SCA client.</summary>
public sealed class PackageFeedTests
{
    [Fact]
    public async Task AFolderFeedSearchesUploadsAndDownloadsItsNewestVersions()
    {
        // A random folder name keeps separate runs from sharing a feed.
        var folder = Path.Combine(Path.GetTempPath(), "feedtest-" + Path.GetRandomFileName());
        var feed = new UniversalFeedClient(folder);
        foreach (var (name, version) in new[] { ("alpha-app", "1.0.0"), ("alpha-app", "1.10.0"), ("beta", "2.0.0") })
        {
            using var package = new MemoryStream();
            new ApplicationPackage { Name = name }.Write(package, name, UniversalPackageVersion.Parse(version));
            package.Position = 0;
            await feed.UploadPackageAsync(package);
        }

        // The search ignores case, and alpha-app is returned once, at its newest version, 1.10.0.
        var found = Assert.Single(await feed.SearchPackagesAsync("ALPHA"));
        Assert.Equal("1.10.0", found.Version.ToString());
        // A null search term lists both packages.
        Assert.Equal(2, (await feed.SearchPackagesAsync(null)).Count);
        using (var stream = await feed.GetPackageStreamAsync(UniversalPackageId.Parse("beta"), UniversalPackageVersion.Parse("2.0.0")))
            Assert.Equal("beta", ApplicationPackage.Read(stream).Name);
        // An unknown version gives null instead of throwing.
        Assert.Null(await feed.GetPackageStreamAsync(UniversalPackageId.Parse("beta"), UniversalPackageVersion.Parse("9.0.0")));
        // Bytes that are not a package are refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => feed.UploadPackageAsync(new MemoryStream([1, 2, 3])));
        Directory.Delete(folder, true);
    }

    [Theory]
    [InlineData("pkg:nuget/Newtonsoft.Json@13.0.1", "nuget", "Newtonsoft.Json", "13.0.1")]
    [InlineData("pkg:npm/%40angular/core@16.0.0-rc.1?repository_url=x#src", "npm", "@angular/core", "16.0.0-rc.1")]
    [InlineData("pkg:pypi/requests", "pypi", "requests", "")]
    public void PackageUrlsSplitIntoTypeNameAndVersion(string purl, string type, string name, string version)
    {
        Assert.Equal(new PackageUrl(type, name, version), PackageUrl.TryParse(purl));
    }

    [Fact]
    public void TextThatIsNoPackageUrlGivesNone()
    {
        // Text without the pkg: scheme, or with a type but no name, yields null.
        Assert.Null(PackageUrl.TryParse("nuget/Newtonsoft.Json@1.0.0"));
        Assert.Null(PackageUrl.TryParse("pkg:nuget"));
    }
}
