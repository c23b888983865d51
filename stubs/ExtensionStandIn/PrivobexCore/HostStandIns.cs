// Stands in for the operations of the PrivobexCore extension on hosts that these machines lack, which the script templates
// write with these properties: Azure web apps (Deploy to Azure Web App), Docker (docker is not installed: Create Docker
// Image, Build Docker Image, Deploy Docker Compose) and the package server's assets and scans (Deploy as Asset, the .NET
// and Python builds). Each says what it was asked to do and succeeds.
using System.ComponentModel;
using Privobex.Extensibility;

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

[ScriptAlias("Tag")]
[ScriptNamespace("Docker")]
[Description("Tags a container image.")]
public sealed class TagImageOperation : DockerStandInOperation
{
    public string NewTag { get; set; }
}

[ScriptAlias("Build-Image")]
[ScriptNamespace("Docker")]
[Description("Builds a container image.")]
public sealed class BuildImageOperation : DockerStandInOperation
{
    public string Tag { get; set; }
    public string DockerfileAsset { get; set; }
    public string AdditionalArguments { get; set; }
    public string TemplateArguments { get; set; }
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
