using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.IO;

namespace Privobex.BuildMaster.Artifacts;

/// <summary>
/// Creates an artifact of the build in context from files of the server in context: a zip of the files under
/// <see cref="From"/> (relative to the working directory) that the masks take, kept in the artifact storage.
/// </summary>
[ScriptAlias("Create-Artifact")]
[ScriptNamespace("BuildMaster")]
[DisplayName("Create Artifact")]
[Description("Creates a build artifact from files of the working directory.")]
public sealed class CreateArtifactOperation : Operation, IExecutingOperation
{
    [Description("The artifact's name; Default when not given.")]
    public string Name { get; set; }
    [Description("The directory whose files are taken; the working directory when not given.")]
    public string From { get; set; }
    [Description("Masks of the files taken (* within a directory, ** across directories); all files when not given.")]
    public IEnumerable<string> Include { get; set; }
    [Description("Masks of the files left out.")]
    public IEnumerable<string> Exclude { get; set; }

    public async Task ExecuteAsync(IOperationExecutionContext context)
    {
        var name = AH.CoalesceString(this.Name, "Default");
        var fileOps = ArtifactFiles.GetFileOperations(context);
        var source = context.ResolvePath(this.From);
        var include = ArtifactFiles.ToMasks(this.Include) ?? [ArtifactFiles.ToMask("**")];
        var exclude = ArtifactFiles.ToMasks(this.Exclude) ?? [];

        this.LogInformation($"Creating artifact {name} from {source}...");
        using var buffer = new MemoryStream();
        int count = 0;
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            foreach (var (file, relativePath) in await ArtifactFiles.ListFilesAsync(fileOps, source, string.Empty).ConfigureAwait(false))
            {
                if (!include.Any(m => m.IsMatch(relativePath)) || exclude.Any(m => m.IsMatch(relativePath)))
                    continue;

                var entry = zip.CreateEntry(relativePath);
                entry.LastWriteTime = file.LastWriteTimeUtc;
                var bytes = await fileOps.ReadFileBytesAsync(file.FullName).ConfigureAwait(false);
                using (var entryStream = entry.Open())
                    await entryStream.WriteAsync(bytes).ConfigureAwait(false);
                this.LogDebug("Added " + relativePath);
                count++;
            }
        }

        if (count == 0)
            this.LogWarning($"No files in {source} were taken; the artifact is empty.");

        buffer.Position = 0;
        Stream stream;
        try
        {
            stream = await Artifact.CreateArtifactAsync((IBuildMasterContext)context, name, buffer.Length).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // no build in context, storage that takes no files, a locked artifact or a name that is no file name
            throw new ExecutionFailureException(ex.Message);
        }
        await using (stream)
            await buffer.CopyToAsync(stream).ConfigureAwait(false);

        this.LogInformation($"Artifact {name} created with {count} file(s).");
    }

    public ExecutingOperationProgress GetProgress() => null;
}

/// <summary>
/// Deploys an artifact of the build in context to a directory of the server in context: its files extracted there
/// (by default only those that differ from the files already there), or the zip file itself.
/// </summary>
[ScriptAlias("Deploy-Artifact")]
[ScriptNamespace("BuildMaster")]
[DisplayName("Deploy Artifact")]
[Description("Deploys a build artifact to a directory of the server in context.")]
public sealed class DeployArtifactOperation : Operation, IExecutingOperation
{
    [Description("The artifact's name; Default when not given.")]
    public string Name { get; set; }
    [Description("The directory it is deployed to; the working directory when not given.")]
    public string To { get; set; }
    [Description("True to deploy the zip file itself (as name.zip), or the name of the zip file to write.")]
    public string DeployAsZipFile { get; set; }
    [Description("Writes every file, also those that are the same already.")]
    public bool TransferAll { get; set; }

    public async Task ExecuteAsync(IOperationExecutionContext context)
    {
        var name = AH.CoalesceString(this.Name, "Default");
        var buildId = ((IBuildMasterContext)context).BuildId ?? throw new ExecutionFailureException("Deploy-Artifact runs only in the context of a build.");
        var artifact = await Artifact.GetArtifactAsync(buildId, name).ConfigureAwait(false)
            ?? throw new ExecutionFailureException($"The build has no artifact {name}.");
        var fileOps = ArtifactFiles.GetFileOperations(context);
        var target = context.ResolvePath(this.To);
        await fileOps.CreateDirectoryAsync(target).ConfigureAwait(false);

        if (!string.IsNullOrEmpty(this.DeployAsZipFile) && !string.Equals(this.DeployAsZipFile, bool.FalseString, StringComparison.OrdinalIgnoreCase))
        {
            var zipName = string.Equals(this.DeployAsZipFile, bool.TrueString, StringComparison.OrdinalIgnoreCase) ? name + ".zip" : this.DeployAsZipFile;
            var zipPath = PathEx.Combine(fileOps.DirectorySeparator, target, zipName);
            this.LogInformation($"Deploying artifact {name} as {zipPath}...");
            await using (var zipFile = new FileStream(artifact.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                await fileOps.WriteFileAsync(zipPath, zipFile).ConfigureAwait(false);
            this.LogInformation("Artifact deployed.");
            return;
        }

        this.LogInformation($"Deploying artifact {name} to {target}...");
        var existing = this.TransferAll ? [] : (await ArtifactFiles.ListFilesAsync(fileOps, target, string.Empty).ConfigureAwait(false)).ToDictionary(f => f.relativePath, f => f.file, StringComparer.Ordinal);
        int written = 0, unchanged = 0;
        using var zip = await artifact.OpenZipAsync().ConfigureAwait(false);
        foreach (var entry in zip.Entries)
        {
            var relativePath = entry.FullName.Replace('\\', '/');
            var path = PathEx.Combine(fileOps.DirectorySeparator, target, relativePath.Replace('/', fileOps.DirectorySeparator));
            if (relativePath.EndsWith('/'))
            {
                await fileOps.CreateDirectoryAsync(path).ConfigureAwait(false);
                continue;
            }

            using var contents = new MemoryStream();
            using (var entryStream = entry.Open())
                await entryStream.CopyToAsync(contents).ConfigureAwait(false);
            if (existing.TryGetValue(relativePath, out var current) && current.Size == contents.Length && (await fileOps.ReadFileBytesAsync(path).ConfigureAwait(false)).AsSpan().SequenceEqual(contents.GetBuffer().AsSpan(0, (int)contents.Length)))
            {
                unchanged++;
                continue;
            }

            await fileOps.CreateDirectoryAsync(PathEx.GetDirectoryName(path)).ConfigureAwait(false);
            contents.Position = 0;
            await fileOps.WriteFileAsync(path, contents).ConfigureAwait(false);
            this.LogDebug("Wrote " + path);
            written++;
        }

        this.LogInformation($"Artifact deployed: {written} file(s) written{(unchanged > 0 ? $", {unchanged} unchanged" : string.Empty)}.");
    }

    public ExecutingOperationProgress GetProgress() => null;
}

/// <summary>The files of a server that the artifact operations read, and the masks that choose them.</summary>
internal static class ArtifactFiles
{
    public static IFileOperationsExecuter GetFileOperations(IOperationExecutionContext context)
        => (context.Agent ?? throw new ExecutionFailureException("There is no server in context.")).GetService<IFileOperationsExecuter>();

    /// <summary>Every file under <paramref name="directory"/>, with its path relative to it (written with /); none when it does not exist.</summary>
    public static async Task<List<(SlimFileInfo file, string relativePath)>> ListFilesAsync(IFileOperationsExecuter fileOps, string directory, string relativeDirectory)
    {
        var files = new List<(SlimFileInfo, string)>();
        IList<SlimFileSystemInfo> entries;
        try
        {
            entries = await fileOps.GetFileSystemInfosAsync(directory).ConfigureAwait(false);
        }
        catch (DirectoryNotFoundException)
        {
            return files;
        }

        foreach (var entry in entries.OrderBy(e => e.Name, StringComparer.Ordinal))
        {
            var relativePath = relativeDirectory + entry.Name;
            if (entry is SlimFileInfo file)
                files.Add((file, relativePath));
            else
                files.AddRange(await ListFilesAsync(fileOps, entry.FullName, relativePath + "/").ConfigureAwait(false));
        }

        return files;
    }

    /// <summary>The masks given, or null when none is.</summary>
    public static Regex[] ToMasks(IEnumerable<string> masks)
    {
        var list = masks?.Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => ToMask(m.Trim())).ToArray();
        return list?.Length > 0 ? list : null;
    }

    /// <summary>A mask of relative paths: * and ? within a directory, ** across directories.</summary>
    public static Regex ToMask(string mask)
    {
        var pattern = Regex.Escape(mask.Replace('\\', '/'))
            .Replace(@"\*\*/", "(.*/)?")
            .Replace(@"\*\*", ".*")
            .Replace(@"\*", "[^/]*")
            .Replace(@"\?", "[^/]");
        return new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
