// Stands in for the import-artifacts operation of the PrivobexCore extension's CI server connection: the script that
// the application pages write for a CI project (Import-Artifacts) takes the artifacts of the CI build that the build in
// context was imported from, off the CI server stand-in, into an artifact of that build.
using System.ComponentModel;
using System.IO.Compression;
using System.IO.Enumeration;
using Privobex;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Operations;

namespace ExtensionStandIn.PrivobexCore.CIServers;

[ScriptAlias("Import-Artifacts")]
[ScriptNamespace("CIServer")]
[DisplayName("Import CI Artifacts")]
[Description("Imports the artifacts of the CI build that the build was imported from into a build artifact.")]
public sealed class ImportCIArtifactsOperation : Operation, IExecutingOperation
{
    [Description("The artifact's name; Default when not given.")]
    public string Name { get; set; }
    [Description("Masks of the CI artifacts taken; all when not given.")]
    public IEnumerable<string> Include { get; set; }
    [Description("Masks of the CI artifacts left out.")]
    public IEnumerable<string> Exclude { get; set; }

    public async Task ExecuteAsync(IOperationExecutionContext context)
    {
        var bmContext = (IBuildMasterContext)context;
        var build = await DB.Builds_GetBuildByIdAsync(bmContext.BuildId ?? throw new ExecutionFailureException("Import-Artifacts runs only in the context of a build.")).ConfigureAwait(false);
        if (string.IsNullOrEmpty(build?.CIProject_Name) || string.IsNullOrEmpty(build.CIBuild_Id))
            throw new ExecutionFailureException("The build was not imported from a CI build.");

        var resource = await DB.SecureResources_GetSecureResourceByNameAsync(build.CIProject_Name, bmContext.ApplicationId, "C").ConfigureAwait(false);
        if (resource?.Resource is not StandInCIProject project)
            throw new ExecutionFailureException($"The CI project {build.CIProject_Name} is not a CI server stand-in project of the application.");

        var name = AH.CoalesceString(this.Name, "Default");
        var include = this.Include?.Where(m => !string.IsNullOrEmpty(m)).ToList() is { Count: > 0 } i ? i : ["*"];
        var exclude = this.Exclude?.Where(m => !string.IsNullOrEmpty(m)).ToList() ?? [];
        var credentials = new CredentialResolutionContext(bmContext.ApplicationId);
        var cancellationToken = context.ExecuterContext?.CancellationToken ?? default;

        this.LogInformation($"Importing artifacts of CI build {build.CIBuild_Id} of {project.ProjectDisplayName ?? project.ProjectId} into artifact {name}...");
        using var buffer = new MemoryStream();
        int count = 0;
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            await foreach (var artifact in project.GetBuildArtifactsAsync(build.CIBuild_Id, credentials, cancellationToken).ConfigureAwait(false))
            {
                if (!include.Any(m => FileSystemName.MatchesSimpleExpression(m, artifact)) || exclude.Any(m => FileSystemName.MatchesSimpleExpression(m, artifact)))
                    continue;

                var bytes = await project.DownloadArtifactAsync(build.CIBuild_Id, artifact, credentials, cancellationToken).ConfigureAwait(false);
                using (var entry = zip.CreateEntry(artifact).Open())
                    await entry.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                this.LogDebug($"Imported {artifact} ({bytes.Length} bytes).");
                count++;
            }
        }

        if (count == 0)
            this.LogWarning("The CI build has no artifacts that the masks take; the artifact is empty.");

        buffer.Position = 0;
        await using (var stream = await Artifact.CreateArtifactAsync(bmContext, name, buffer.Length).ConfigureAwait(false))
            await buffer.CopyToAsync(stream, cancellationToken).ConfigureAwait(false);

        this.LogInformation($"Artifact {name} created with {count} file(s).");
    }

    public ExecutingOperationProgress GetProgress() => null;
}
