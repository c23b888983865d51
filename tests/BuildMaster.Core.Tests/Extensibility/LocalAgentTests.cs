/*
 * Takes the IFileOperationsExecuter service from a LocalAgent and uses it on a temporary folder:
 * it creates a nested folder, lists entries, reads bytes and deletes the whole tree. Subfolders
 * come back from the listing as SlimDirectoryInfo. DeleteDirectoryAsync removes the folder
 * together with its contents, as the direct Directory.Exists check confirms.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.IO;
using Xunit;

namespace BuildMaster.Core.Tests.Extensibility;

/// <summary>The local agent's file operations act on this machine's files, as the file browser and the plan executer use them.</summary>
public sealed class LocalAgentTests
{
    [Fact]
    public async Task FileOperationsListReadAndDeleteThisMachinesFiles()
    {
        using var agent = new LocalAgent();
        var fileOps = agent.GetService<IFileOperationsExecuter>();
        var directory = Path.Combine(Path.GetTempPath(), "bmlocal-" + Guid.NewGuid().ToString("N"));
        // Creating directory/sub also creates directory, which the file write on the next line
        // needs.
        await fileOps.CreateDirectoryAsync(Path.Combine(directory, "sub"));
        File.WriteAllText(Path.Combine(directory, "a.txt"), "x");

        var entries = await fileOps.GetFileSystemInfosAsync(directory);
        // The names are sorted before comparing, so the check does not depend on the order the
        // listing returns them in.
        Assert.Equal(["a.txt", "sub"], entries.Select(e => e.Name).Order());
        Assert.IsType<SlimDirectoryInfo>(entries.Single(e => e.Name == "sub"));
        Assert.Equal("x"u8.ToArray(), await fileOps.ReadFileBytesAsync(Path.Combine(directory, "a.txt")));

        await fileOps.DeleteDirectoryAsync(directory);
        // After the tree is deleted, a file inside it reports as missing rather than failing the
        // call.
        Assert.False(await fileOps.FileExistsAsync(Path.Combine(directory, "a.txt")));
        Assert.False(Directory.Exists(directory));
    }
}
