// Stands in for the PrivobexCore extension's npm and Maven build operations (npm::Install, npm::Build, Java::Maven), with the
// properties that the .NET and Maven build templates give them: the npm and mvn of the server in context, run through its agent
// in the project's directory. A server without the program fails the operation with the reason.
using System.ComponentModel;
using System.Security;
using System.Text;
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.IO;

namespace Privobex.Extensions.Operations;

/// <summary>An npm command run in the directory of package.json (relative to the working directory).</summary>
[ScriptNamespace("npm")]
public abstract class NpmCommandOperation : Operation, IExecutingOperation
{
    [Description("The directory of package.json; the working directory when not given.")]
    public string SourceDirectory { get; set; }
    [Description("The npm registry that packages are installed from (a package source's name or a registry URL); npm's own when not given.")]
    public string PackageSource { get; set; }
    [Description("Accepts a self-signed certificate of the registry.")]
    public bool AllowSelfSignedCertificate { get; set; }

    /// <summary>npm's arguments before the registry and certificate options.</summary>
    protected abstract string Command { get; }

    public async Task ExecuteAsync(IOperationExecutionContext context)
    {
        var directory = context.ResolvePath(this.SourceDirectory);
        var arguments = new StringBuilder(this.Command);
        if (!string.IsNullOrEmpty(this.PackageSource))
        {
            var (registry, _, _) = await BuildToolRunner.ResolvePackageSourceAsync((IBuildMasterContext)context, this.PackageSource).ConfigureAwait(false);
            arguments.Append(" --registry ").Append(BuildToolRunner.Quote(registry));
        }
        if (this.AllowSelfSignedCertificate)
            arguments.Append(" --strict-ssl=false");

        this.LogInformation($"npm {this.Command} in {directory}...");
        var windows = BuildToolRunner.GetFileOperations(context).DirectorySeparator == '\\';
        await BuildToolRunner.RunOrFailAsync(this, context, windows ? "npm.cmd" : "npm", arguments.ToString(), directory).ConfigureAwait(false);
    }

    public ExecutingOperationProgress GetProgress() => null;
}

[ScriptAlias("Install")]
[DisplayName("npm install")]
[Description("Installs the packages that an npm project's package.json names, with npm install.")]
public sealed class NpmInstallOperation : NpmCommandOperation
{
    protected override string Command => "install";
}

[ScriptAlias("Build")]
[DisplayName("npm run build")]
[Description("Runs the build script of an npm project's package.json, with npm run build.")]
public sealed class NpmBuildOperation : NpmCommandOperation
{
    [Description("Arguments added to the command line.")]
    public string AdditionalArguments { get; set; }

    protected override string Command => "run build" + (string.IsNullOrWhiteSpace(this.AdditionalArguments) ? string.Empty : " " + this.AdditionalArguments);
}

[ScriptAlias("Maven")]
[ScriptNamespace("Java")]
[DisplayName("Maven")]
[Description("Runs Maven goals and phases on a Java project with mvn.")]
public sealed class MavenOperation : Operation, IExecutingOperation
{
    [Required]
    [Description("The goals and phases run (package, versions:set...).")]
    public string GoalsAndPhases { get; set; }
    [ScriptAlias("In")]
    [Description("The directory of pom.xml; the working directory when not given.")]
    public string SourceDirectory { get; set; }
    [Description("The repository that dependencies are resolved from (a package source's name or a repository URL).")]
    public string DependenciesFeed { get; set; }
    [Description("The repository that plugins are resolved from (a package source's name or a repository URL).")]
    public string PluginsFeed { get; set; }
    [Description("The settings.xml file given to mvn, relative to the working directory.")]
    public string SettingsXml { get; set; }
    [Description("Arguments added to the command line.")]
    public string Arguments { get; set; }
    [Description("The container service to run mvn in; this server has no containers, so mvn runs on the server itself.")]
    public string ImageBasedService { get; set; }

    public async Task ExecuteAsync(IOperationExecutionContext context)
    {
        var fileOps = BuildToolRunner.GetFileOperations(context);
        var directory = context.ResolvePath(this.SourceDirectory);
        var arguments = new StringBuilder("--batch-mode ").Append(this.GoalsAndPhases);
        string settings = null;
        if (!string.IsNullOrEmpty(this.SettingsXml))
            arguments.Append(" --settings ").Append(BuildToolRunner.Quote(context.ResolvePath(this.SettingsXml)));
        else if (!string.IsNullOrEmpty(this.DependenciesFeed) || !string.IsNullOrEmpty(this.PluginsFeed))
        {
            settings = PathEx.Combine(fileOps.DirectorySeparator, BuildToolRunner.GetTempDirectory(fileOps, "_BMMVN"), "settings.xml");
            await BuildToolRunner.WriteTextAsync(fileOps, settings, await this.GetSettingsAsync((IBuildMasterContext)context).ConfigureAwait(false)).ConfigureAwait(false);
            arguments.Append(" --settings ").Append(BuildToolRunner.Quote(settings));
        }
        if (!string.IsNullOrWhiteSpace(this.Arguments))
            arguments.Append(' ').Append(this.Arguments);
        if (!string.IsNullOrEmpty(this.ImageBasedService))
            this.LogWarning($"This server runs no containers; mvn runs on the server itself instead of in {this.ImageBasedService}.");

        this.LogInformation($"mvn {this.GoalsAndPhases} in {directory}...");
        try
        {
            await BuildToolRunner.RunOrFailAsync(this, context, fileOps.DirectorySeparator == '\\' ? "mvn.cmd" : "mvn", arguments.ToString(), directory).ConfigureAwait(false);
        }
        finally
        {
            if (settings != null)
                await fileOps.DeleteDirectoryAsync(PathEx.GetDirectoryName(settings)).ConfigureAwait(false);
        }
    }

    /// <summary>A settings.xml whose active profile resolves dependencies and plugins from the feeds given.</summary>
    private async Task<string> GetSettingsAsync(IBuildMasterContext context)
    {
        var repositories = new StringBuilder();
        foreach (var (element, feed) in new[] { ("repository", this.DependenciesFeed), ("pluginRepository", this.PluginsFeed) })
        {
            if (string.IsNullOrEmpty(feed))
                continue;
            var (url, _, _) = await BuildToolRunner.ResolvePackageSourceAsync(context, feed).ConfigureAwait(false);
            repositories.Append($"<{element}s><{element}><id>{element}</id><url>{SecurityElement.Escape(url)}</url></{element}></{element}s>");
        }

        return $"<settings><profiles><profile><id>feeds</id>{repositories}</profile></profiles><activeProfiles><activeProfile>feeds</activeProfile></activeProfiles></settings>";
    }

    public ExecutingOperationProgress GetProgress() => null;
}
