/*
 * Writes items into a DirectoryRaftRepository2 rooted at a random temp folder, disposes it, and
 * reads the folder both directly and through a second repository. Each item becomes a file under a
 * folder named for its type. A deleted item is left out of listings, and a project-scoped write
 * creates a project that a later repository finds. The finally block removes the folder even when
 * an assertion fails.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensions.RaftRepositories;
using Xunit;

namespace BuildMaster.Core.Tests.Extensibility;

public sealed class DirectoryRaftRepository2Tests
{
    [Fact]
    public async Task ItemsAndProjectsAreFilesAndFoldersThatOutliveTheRepository()
    {
        // GetRandomFileName gives a new name, so the folder does not exist until the repository's
        // writes create it.
        var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        try
        {
            using (var raft = new DirectoryRaftRepository2 { RepositoryPath = folder })
            {
                await raft.WriteRaftItemAsync(RaftItemType.Pipeline, "Main", "{}");
                await raft.WriteRaftItemAsync(RaftItemType.Pipeline, "Old", "{}");
                await raft.DeleteRaftItemAsync(RaftItemType.Pipeline, "Old");
                using var project = await raft.GetProjectScopedRaftRepositoryAsync("App1");
                await project.WriteRaftItemAsync(RaftItemType.Script, "build.otter", "Log-Information hi;");
            }

            // The item text is stored as-is at folder/Pipeline/Main, with no file extension added.
            Assert.Equal("{}", File.ReadAllText(Path.Combine(folder, "Pipeline", "Main")));
            using var again = new DirectoryRaftRepository2 { RepositoryPath = folder };
            Assert.Equal(["Main"], await again.GetRaftItemsAsync().Select(i => i.ItemName).ToListAsync());
            Assert.Equal(["App1"], await again.GetProjectsAsync(true).ToListAsync());
            using var app1 = await again.GetProjectScopedRaftRepositoryAsync("App1");
            // BUILD.otter finds build.otter, so item names are matched regardless of case. Its
            // single version reads back as the written text.
            Assert.Equal("Log-Information hi;", (await app1.GetRaftItemVersionsAsync(RaftItemType.Script, "BUILD.otter").SingleAsync()).ReadAllText());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
