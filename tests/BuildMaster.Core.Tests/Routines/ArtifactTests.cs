/*
 * Runs the artifact store end to end against a fresh test database whose setup seeds one
 * application and one build. The test writes a small zip through the stream returned by
 * CreateArtifactAsync and reads it back by build id and name. It then checks that a second create
 * on the locked artifact throws, and that deleting it removes both the file and the lookup result.
 */
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Extensibility;
using Xunit;

namespace BuildMaster.Core.Tests.Routines;

/// <summary>
/// Tests in the same xUnit collection never run in parallel, so the classes that share the Database
/// collection take turns.
/// </summary>
[Collection("Database")]
public sealed class ArtifactTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
        await this.db.ExecuteAsync(
            """
            INSERT INTO "Applications" ("Application_Id", "Application_Name") VALUES (1, 'App');
            INSERT INTO "Builds" ("Build_Id", "Application_Id", "Release_Id", "Build_Number", "Build_Sequence", "BuildStatus_Name") VALUES (1, 1, NULL, '1', 1, 'Active');
            """);
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public async Task ArtifactIsStoredReadLockedAndPurged()
    {
        // BasePath is static, so it is pointed into this test's own data directory before anything
        // is written.
        BuildMasterConfig.Artifacts.BasePath = Path.Combine(this.db.DataDirectory, "artifacts");
        var zipBytes = new MemoryStream();
        // Passing true leaves zipBytes open after the archive is disposed, so its Length is the
        // finished zip's size.
        using (var zip = new ZipArchive(zipBytes, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(zip.CreateEntry("bin/app.txt").Open()))
            writer.Write("hello");

        await using (var stream = await Artifact.CreateArtifactAsync(new SimpleBuildMasterContext(applicationId: 1, buildId: 1), "Web", zipBytes.Length, isLocked: true))
            await stream.WriteAsync(zipBytes.ToArray());

        var artifact = await Artifact.GetArtifactAsync(1, "Web");
        Assert.True(await artifact.FileExistsAsync());
        Assert.Equal(zipBytes.Length, await artifact.GetFileSizeAsync());
        using (var zip = await artifact.OpenZipAsync())
            Assert.Equal("bin/app.txt", Assert.Single(zip.Entries).FullName);

        // a locked artifact is not overwritten
        await Assert.ThrowsAsync<System.InvalidOperationException>(() => Artifact.CreateArtifactAsync(new SimpleBuildMasterContext(applicationId: 1, buildId: 1), "Web", 1));

        await artifact.DeleteAsync();
        Assert.False(File.Exists(artifact.FullPath));
        Assert.Null(await Artifact.GetArtifactAsync(1, "Web"));
    }
}
