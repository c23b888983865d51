/*
 * Returns one level of an artifact's zip contents as JSON. The form names the build and artifact.
 * After checking view permission and that the build, the artifact record and its stored file all
 * exist, GetZipEntryInfo reads the whole archive into an in-memory directory tree and the archive
 * is closed. GetDescendantDirectory then walks that tree to the requested folder. Only that
 * folder's immediate subdirectories, then its files, are written out as name/path/isDirectory/icon
 * objects.
 */
using System;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using IO = System.IO;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers;

[CanonicalUrl("/_h/artifact-file-tree")]
internal sealed class ArtifactFileTreeHandler : SimpleAsyncHandler
{
    protected override string ResponseContentType => "application/json";

    protected override async Task ProcessRequestAsync(AhHttpContext context)
    {
        // Backslashes become slashes and outer slashes are dropped, so "\bin\x64\" becomes
        // "bin/x64" and later "/bin/x64". An empty result means the archive root is listed.
        var path = (context.Request.Form["path"] ?? string.Empty).Replace('\\', '/').Trim('/');
        var applicationId = AH.ParseInt(context.Request.Form["applicationId"]);
        var releaseNumber = context.Request.Form["releaseNumber"];
        var buildNumber = context.Request.Form["buildNumber"];
        var artifactName = context.Request.Form["artifactName"];

        if (new[] { buildNumber, artifactName }.Any(string.IsNullOrEmpty))
        {
            throw new InvalidOperationException("Invalid arguments supplied for artifact search.");
        }

        // Permission is checked against the application ID from the form before any build data is
        // read.
        if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_ViewBuild, applicationId: applicationId))
        {
            throw new SecurityException("User is not authorized to view artifact.");
        }

        // An empty release number is passed as null to the build lookup, while build number and
        // artifact name must be non-empty (checked above).
        var build = DB.Builds_GetBuild(applicationId, AH.NullIf(releaseNumber, string.Empty), buildNumber);

        if (build == null)
        {
            throw new HttpException(404, "Build not found.");
        }

        var artifact = await Artifact.GetArtifactAsync(build.Build_Id, artifactName);

        if (artifact == null)
        {
            throw new InvalidOperationException("Artifact not found.");
        }

        var fileExists = await artifact.FileExistsAsync();

        if (!fileExists)
        {
            throw new System.IO.FileNotFoundException("Artifact could not be found on disk.");
        }

        DirectoryEntryInfo entryInfo;

        // The tree is built completely inside this block, so the archive is disposed before any
        // output is produced.
        using (var zipFile = await artifact.OpenZipAsync())
        {
            entryInfo = GetZipEntryInfo(zipFile);
        }

        if (!string.IsNullOrEmpty(path))
        {
            entryInfo = GetDescendantDirectory(entryInfo, $"/{path}");
        }

        var directoryEntries = entryInfo.SubDirectories
            .Select(
                d => new
                {
                    name = d.Name,
                    path = d.Path,
                    isDirectory = true,
                    icon = "default"
                }
            );

        var fileEntries = entryInfo.Files
            .Select(
                f => new
                {
                    name = f.Name,
                    path = f.Path,
                    isDirectory = false,
                    icon = "file"
                }
            );

        Newtonsoft.Json.JsonSerializer.CreateDefault().Serialize(context.Response.Output, directoryEntries.Concat(fileEntries));
    }

    /// <summary>
    /// Depth-first search for the node whose Path equals path exactly, returning null if none
    /// matches. The prefix test only chooses which subdirectories to enter. For "/ab/c", a sibling
    /// "/a" also passes the prefix test and is searched, but it yields null and the loop moves on.
    /// </summary>
    private static DirectoryEntryInfo? GetDescendantDirectory(DirectoryEntryInfo entryInfo, string path)
    {
        if (entryInfo.Path == path)
        {
            return entryInfo;
        }

        foreach (var subDir in entryInfo.SubDirectories)
        {
            if (path.StartsWith(subDir.Path))
            {
                var descendantDir = GetDescendantDirectory(subDir, path);

                if (descendantDir != null)
                {
                    return descendantDir;
                }
            }
        }

        return null;
    }

    private static DirectoryEntryInfo GetZipEntryInfo(System.IO.Compression.ZipArchive zipFile)
    {
        var root = new DirectoryEntryBuilder(string.Empty);

        // Intermediate folders are created on demand, so archives that have no explicit folder
        // entries still produce a full tree.
        foreach (var entry in zipFile.Entries)
        {
            var current = root;

            var isDir = entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\");
            var split = entry.FullName.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);

            // For "bin/x.dll" only "bin" is walked and x.dll is then added as a file. For "bin/"
            // every segment is treated as a folder. Folder names are matched case-sensitively.
            foreach (var dirName in split.Take(isDir ? split.Length : split.Length - 1))
            {
                current = current.Directories.FirstOrDefault(d => d.Name == dirName) ?? current.Directories.Add(dirName);
            }

            if (!isDir)
            {
                current.AddFile(split.Last(), entry.Length, entry.LastWriteTime.DateTime);
            }
        }

        return root.ToDirectoryEntryInfo("/");
    }
}
