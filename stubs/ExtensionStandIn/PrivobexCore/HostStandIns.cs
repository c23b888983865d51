// Stands in for the operations of the PrivobexCore extension on hosts that these machines lack, which the script templates
// write with these properties: Azure web apps (Deploy to Azure Web App), Docker (docker is not installed: Create Docker
// Image, Build Docker Image, Deploy Docker Compose, the new Docker application's Tag script) and the package server's assets,
// scans and repackaging (Deploy as Asset, the .NET and Python builds, the package pipelines' Deploy scripts). Each says
// what it was asked to do and succeeds.
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Operations;
using Privobex.Extensions.SecureResources;

namespace ExtensionStandIn.PrivobexCore;

public abstract class AzureStandInOperation : HostStandInOperation
{
    protected override string Host => "Azure";
    public string From { get; set; }
    public string ResourceGroupName { get; set; }
    public string Name { get; set; }
    public string Slot { get; set; }
}

[ScriptAlias("Stop-AzureWebApp")]
[ScriptNamespace("Azure")]
[Description("Stops an Azure web app.")]
public sealed class StopAzureWebAppOperation : AzureStandInOperation;

[ScriptAlias("Start-AzureWebApp")]
[ScriptNamespace("Azure")]
[Description("Starts an Azure web app.")]
public sealed class StartAzureWebAppOperation : AzureStandInOperation;

[ScriptAlias("Deploy-AzureWebApp")]
[ScriptNamespace("Azure")]
[Description("Deploys a zip file or a file to an Azure web app.")]
public sealed class DeployAzureWebAppOperation : AzureStandInOperation
{
    public string Source { get; set; }
    public string Type { get; set; }
    public string Target { get; set; }
    public string DeleteAdditionalFiles { get; set; }
}

public abstract class DockerStandInOperation : HostStandInOperation
{
    protected override string Host => "Docker";
}

[ScriptAlias("Login")]
[ScriptNamespace("Docker")]
[Description("Logs in to a container registry.")]
public sealed class DockerLoginOperation : DockerStandInOperation;

[ScriptAlias("Logout")]
[ScriptNamespace("Docker")]
[Description("Logs out of a container registry.")]
public sealed class DockerLogoutOperation : DockerStandInOperation;

[ScriptAlias("Build-Image")]
[ScriptNamespace("Docker")]
[Description("Builds a container image.")]
public sealed class BuildImageOperation : DockerStandInOperation
{
    public string Tag { get; set; }
    public string DockerfileAsset { get; set; }
    public string AdditionalArguments { get; set; }
    public string TemplateArguments { get; set; }

    /// <summary>Says what it was asked; in a build made with a container repository resource, the image's tag is attached
    /// to the build from it (no digest: no image was made), as the build's containers and $DockerTag read it.</summary>
    public override async Task ExecuteAsync(IOperationExecutionContext context)
    {
        await base.ExecuteAsync(context);
        var build = context is IBuildMasterContext { BuildId: int buildId } ? DB.Builds_GetBuildById(buildId) : null;
        var resource = build?.DockerRepository_Name is string name
            ? DB.SecureResources_GetSecureResources(build.Application_Id).FirstOrDefault(r => string.Equals(r.SecureResource_Name, name, StringComparison.OrdinalIgnoreCase))
            : null;
        if (resource?.Resource is not DockerRepository repository || string.IsNullOrEmpty(this.Tag))
            return;
        await DB.Containers_CreateContainerAsync(repository.GetRepository(new CredentialResolutionContext(build.Application_Id, null)), resource.SecureResource_Name, this.Tag, build.Build_Id, null);
        this.LogInformation($"Attached {resource.SecureResource_Name}:{this.Tag} to the build.");
    }
}

[ScriptAlias("Run-Container")]
[ScriptNamespace("Docker")]
[Description("Runs a container.")]
public sealed class RunContainerOperation : DockerStandInOperation
{
    public string Repository { get; set; }
    public string Tag { get; set; }
    public string ConfigFileName { get; set; }
    public string ConfigFileInstanceName { get; set; }
    public string ContainerName { get; set; }
    public string AdditionalArguments { get; set; }
}

[ScriptAlias("Stop-Container")]
[ScriptNamespace("Docker")]
[Description("Stops a container.")]
public sealed class StopContainerOperation : DockerStandInOperation
{
    public string ContainerName { get; set; }
    public string FailIfContainerDoesNotExist { get; set; }
    public string Remove { get; set; }
}

[ScriptAlias("Compose-DeployComposeFile")]
[ScriptNamespace("Docker")]
[Description("Deploys a Docker Compose file.")]
public sealed class ComposeDeployComposeFileOperation : DockerStandInOperation
{
    public string DockerComposeFile { get; set; }
    public string DockerComposeFileInstance { get; set; }
    public string To { get; set; }
}

[ScriptAlias("Compose-Up")]
[ScriptNamespace("Docker")]
[Description("Starts the services of a Docker Compose file.")]
public sealed class ComposeUpOperation : DockerStandInOperation
{
    public string ComposeFile { get; set; }
    public string WorkingDirectory { get; set; }
    public string ProjectName { get; set; }
    public string Profile { get; set; }
    public string RemoveOrphans { get; set; }
    public string RenewAnonymousVolumes { get; set; }
    public string Recreate { get; set; }
    public string AddArgs { get; set; }
}

[ScriptAlias("Tag")]
[ScriptNamespace("Docker")]
[Description("Tags a container image with a new tag.")]
public sealed class TagOperation : DockerStandInOperation
{
    public string NewTag { get; set; }
}

public abstract class PackageServerStandInOperation : HostStandInOperation
{
    protected override string Host => "package server to send to";
}

[ScriptAlias("Upload-Assets")]
[ScriptNamespace("ProGet")]
[Description("Uploads files to an asset directory of the package server.")]
public sealed class UploadAssetsOperation : PackageServerStandInOperation
{
    public string From { get; set; }
    public string To { get; set; }
    public string Source { get; set; }
    public string Include { get; set; }
    public string Exclude { get; set; }
}

[ScriptAlias("Scan")]
[ScriptNamespace("ProGet")]
[Description("Sends a project's dependencies to the package server for its scan.")]
public sealed class ScanOperation : PackageServerStandInOperation
{
    public string Project { get; set; }
    public string ProjectType { get; set; }
}

[ScriptAlias("Repackage")]
[ScriptNamespace("ProGet")]
[Description("Repackages a package of the package server with a new version.")]
public sealed class RepackageOperation : PackageServerStandInOperation
{
    public string PackageSource { get; set; }
    public string Name { get; set; }
    public string Version { get; set; }
    public string NewVersion { get; set; }
}
