// Stands in for the PrivobexCore extension's package and template operations, with the properties that the script templates give
// them: npm::Set-ProjectVersion (package.json's version), NuGet::Push-Package (dotnet nuget push to a NuGet feed or folder source,
// on the server in context), Packages::Attach-Package (a package attached to the build) and PrivobexCore::Apply-Template (one of the
// application's text templates, its variables and functions replaced, written to a file of the server in context).
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Rafts;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.IO;

namespace Privobex.Extensions.Operations;

[ScriptAlias("Set-ProjectVersion")]
[ScriptNamespace("npm")]
[DisplayName("Set npm Project Version")]
[Description("Sets the version in an npm project's package.json.")]
public sealed class NpmSetProjectVersionOperation : Operation, IExecutingOperation
{
    [Required]
    [Description("The version written.")]
    public string Version { get; set; }
    [Description("The directory of package.json; the working directory when not given.")]
    public string SourceDirectory { get; set; }

    public async Task ExecuteAsync(IOperationExecutionContext context)
    {
        var fileOps = BuildToolRunner.GetFileOperations(context);
        var path = PathEx.Combine(fileOps.DirectorySeparator, context.ResolvePath(this.SourceDirectory), "package.json");
        if (!await fileOps.FileExistsAsync(path).ConfigureAwait(false))
            throw new ExecutionFailureException($"{path} does not exist.");

        var package = JsonNode.Parse(await BuildToolRunner.ReadTextAsync(fileOps, path).ConfigureAwait(false)) as JsonObject
            ?? throw new ExecutionFailureException($"{path} holds no JSON object.");
        package["version"] = this.Version;
        await BuildToolRunner.WriteTextAsync(fileOps, path, package.ToJsonString(new JsonSerializerOptions { WriteIndented = true, IndentSize = 2 }) + "\n").ConfigureAwait(false);
        this.LogInformation($"Set the version of {path} to {this.Version}.");
    }

    public ExecutingOperationProgress GetProgress() => null;
}

[ScriptAlias("Push-Package")]
[ScriptNamespace("NuGet")]
[DisplayName("Push NuGet Package")]
[Description("Pushes a .nupkg file to a NuGet feed or folder source with dotnet nuget push.")]
public sealed class NuGetPushPackageOperation : Operation, IExecutingOperation
{
    [Required]
    [Description("The .nupkg file, relative to the working directory.")]
    public string FilePath { get; set; }
    [Required]
    [Description("The package source pushed to (a package source's name, a feed URL or a folder).")]
    public string To { get; set; }

    public async Task ExecuteAsync(IOperationExecutionContext context)
    {
        var fileOps = BuildToolRunner.GetFileOperations(context);
        var file = context.ResolvePath(this.FilePath);
        if (!await fileOps.FileExistsAsync(file).ConfigureAwait(false))
            throw new ExecutionFailureException($"{file} does not exist.");

        var (feed, apiKey, _) = await BuildToolRunner.ResolvePackageSourceAsync((IBuildMasterContext)context, this.To).ConfigureAwait(false);
        var arguments = $"nuget push {BuildToolRunner.Quote(file)} --source {BuildToolRunner.Quote(feed)}";
        if (!string.IsNullOrEmpty(apiKey))
            arguments += " --api-key " + BuildToolRunner.Quote(apiKey);

        this.LogInformation($"Pushing {PathEx.GetFileName(file)} to {feed}...");
        await BuildToolRunner.RunOrFailAsync(this, context, "dotnet", arguments).ConfigureAwait(false);
    }

    public ExecutingOperationProgress GetProgress() => null;
}

[ScriptAlias("Attach-Package")]
[ScriptNamespace("Packages")]
[DisplayName("Attach Package to Build")]
[Description("Attaches a package of a package source to the build, as the build's Packages tab lists them.")]
public sealed class AttachPackageOperation : Operation, IExecutingOperation
{
    [Required]
    [Description("The package's name.")]
    public string Name { get; set; }
    [Required]
    [Description("The package's version.")]
    public string Version { get; set; }
    [Required]
    [Description("The package source that holds it.")]
    public string Source { get; set; }

    public async Task ExecuteAsync(IOperationExecutionContext context)
    {
        var bmContext = (IBuildMasterContext)context;
        var buildId = bmContext.BuildId ?? throw new ExecutionFailureException("Packages::Attach-Package runs only in the context of a build.");
        var (_, _, source) = await BuildToolRunner.ResolvePackageSourceAsync(bmContext, this.Source).ConfigureAwait(false);
        if (source == null)
            throw new ExecutionFailureException($"There is no package source {this.Source}.");

        await DB.Packages_CreatePackageAsync(this.Name, this.Source, this.Version, buildId, PackageTypes.FromPackageSource(source)).ConfigureAwait(false);
        this.LogInformation($"Attached package {this.Name} {this.Version} of {this.Source} to the build.");
    }

    public ExecutingOperationProgress GetProgress() => null;
}

[ScriptAlias("Apply-Template")]
[DisplayName("Apply Text Template")]
[Description("Writes one of the application's text templates, its variables and functions replaced, to a file of the server in context.")]
public sealed class ApplyTemplateOperation : Operation, IExecutingOperation
{
    [Required]
    [Description("The text template's name.")]
    public string Asset { get; set; }
    [Required]
    [Description("The file written, relative to the working directory.")]
    public string OutputFile { get; set; }

    public async Task ExecuteAsync(IOperationExecutionContext context)
    {
        var bmContext = (IBuildMasterContext)context;
        var template = await RaftItems.GetItemAsync(RaftItemType.TextTemplate, bmContext.ApplicationId is int id ? new Privobex.BuildMaster.ApplicationId(id) : Privobex.BuildMaster.ApplicationId.Global, this.Asset).ConfigureAwait(false);
        if (!template.Exists)
            throw new ExecutionFailureException($"There is no text template {this.Asset}.");

        var value = await ProcessedString.Parse(template.Item.ReadAllText()).EvaluateValueAsync(new BuildMasterVariableEvaluationContext(context, context.ExecuterContext)).ConfigureAwait(false);
        var fileOps = BuildToolRunner.GetFileOperations(context);
        var path = context.ResolvePath(this.OutputFile);
        await BuildToolRunner.WriteTextAsync(fileOps, path, value.AsString()).ConfigureAwait(false);
        this.LogInformation($"Applied text template {this.Asset} to {path}.");
    }

    public ExecutingOperationProgress GetProgress() => null;
}
