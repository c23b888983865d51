/*
 * Runs image-based services as Docker containers on the agent by building `docker run` arguments
 * that mount the execution base directory and any extra volumes, and maps agent paths to their
 * container paths. One DockerClient is created lazily on first use and logs its output to the
 * current log scope. UseWsl must be set before that first use, because it decides the client type.
 * ExecuteInContainerAsync resolves the image and tag, logs in to a registry if a credential is
 * configured, runs the container, and logs out in a finally block. When the agent user is not
 * root, writable mounts are chowned to that user's id after the command succeeds.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.Agents;
using Privobex.BuildMaster.Docker;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Docker;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.Operations;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.Credentials;
using Privobex.IO;
using LogLevel = Privobex.ExecutionEngine.LogLevel;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter;

internal sealed partial class AgentDockerHost : IDockerHost
{
    private readonly BuildMasterExecutionContext context;
    /// <summary>
    /// Lazy, so that UseWsl can still change the client type up to the first Docker call.
    /// </summary>
    private readonly Lazy<DockerClient> dockerClient;
    private bool useWsl;

    public AgentDockerHost(BuildMasterExecutionContext context, DockerClientType type)
    {
        this.context = context;
        this.dockerClient = new(() =>
        {
            var client = new DockerClient(context.Agent, this.UseWsl ? DockerClientType.Wsl : type);
            client.OutputReceived += (s, e) => context.CurrentLogScope.Log(LogLevel.Debug, e.Data);
            client.ErrorReceived += (s, e) => context.CurrentLogScope.Log(LogLevel.Error, e.Data);
            return client;
        });
    }

    public string ContainerExecutionDirectory => "/var/buildmaster-ibs";

    public bool UseWsl
    {
        get => this.useWsl;
        // Once the client exists its type is fixed, so a later change would have no effect; the
        // setter throws instead.
        set => this.useWsl = this.dockerClient.IsValueCreated ? throw new InvalidOperationException("Cannot set UseWsl after using a method.") : value;
    }

    public Task<int> DockerAsync(string arguments, CancellationToken cancellationToken = default) => this.dockerClient.Value.DockerAsync(arguments, cancellationToken: cancellationToken);
    public Task DockerLoginAsync(string registry, string userName, string password, CancellationToken cancellationToken = default) => this.dockerClient.Value.DockerLoginAsync(registry, userName, password, cancellationToken: cancellationToken);
    public Task DockerLogoutAsync(CancellationToken cancellationToken = default) => this.dockerClient.Value.DockerLogoutAsync(cancellationToken);

    public async Task<int> ExecuteInContainerAsync(ContainerStartInfo containerStartInfo, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(containerStartInfo);

        if (!ImageBasedService.TryGetImageBasedService(containerStartInfo.Image, out var imageBasedService))
            throw new ExecutionFailureException($"\"{containerStartInfo.Image}\" is not a recognized image based service.");

        var fileOps = this.context.Agent.GetService<IFileOperationsExecuter>();
        var exec = this.context.Agent.GetService<IRemoteProcessExecuter>();

        var userName = await exec.GetEnvironmentVariableValueAsync("USER");
        // For root the id lookup is skipped, userId stays null, and no chown commands are
        // generated.
        var userId = userName != "root" ? await GetCurrentUserIdAsync(exec, this.context.CurrentLogScope, cancellationToken) : null;

        // --rm deletes the container when it exits, and --pull=always fetches the image again on
        // every run.
        var args = new StringBuilder("run --rm --pull=always ");
        args.Append($"-v \"{fileOps.GetExecutionBaseDirectory(this.context)}:{this.ContainerExecutionDirectory}\" ");
        var chownCommands = new List<string>();
        // The quotes are backslash-escaped because this text later sits inside the double-quoted
        // sh -c argument.
        if (!string.IsNullOrEmpty(userId))
            chownCommands.Add($"chown -R {userId} \\\"{this.ContainerExecutionDirectory}\\\"");

        if (containerStartInfo.Volumes is not null)
        {
            foreach (var (oldPath, newPath, readOnly) in containerStartInfo.Volumes)
            {
                args.Append($"-v \"{oldPath}:");
                // A volume with no target path gets a fresh directory, /var/bm- followed by 32 hex
                // digits, so mounts cannot collide.
                var resolvedNewPath = string.IsNullOrWhiteSpace(newPath) ? $"/var/bm-{Guid.NewGuid():N}" : newPath;
                args.Append(resolvedNewPath);
                // A read-only volume gets the :ro option, which applies to this mount only.
                args.Append(readOnly ? ":ro\" " : "\" ");

                // Read-only mounts cannot be chowned, so only writable mounts get a chown command.
                if (!readOnly && !string.IsNullOrEmpty(userId))
                {
                    chownCommands.Add($"chown -R {userId} \\\"{resolvedNewPath}\\\"");
                }
            }
        }

        var resolvedTag = Privobex.AH.CoalesceString(imageBasedService.TagFilter, "latest");
        if (resolvedTag.Contains('*'))
        {
            // Each * becomes .* and the other text is escaped, so "3.*-alpine" becomes
            // ^3\..*-alpine$. The pattern is anchored, so it must match the whole tag name.
            var regex = new Regex("^" + string.Join(".*", resolvedTag.Split('*').Select(Regex.Escape)) + "$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

            var host = "https://registry.hub.docker.com";
            if (!string.IsNullOrEmpty(imageBasedService.RegistryName))
                host = "https://" + imageBasedService.RegistryName;

            var hasMatch = false;
            var client = new DockerRegistryClient(host, null);
            // Tags are checked in the order the registry returns them, and the first match wins,
            // which is not necessarily the newest.
            await foreach (var tag in client.GetRepositoryTagsAsync(imageBasedService.RepositoryName, cancellationToken))
            {
                if (regex.IsMatch(tag.Name))
                {
                    resolvedTag = tag.Name;
                    hasMatch = true;
                    break;
                }
            }

            // Without this, the unresolved pattern containing * would be passed to docker as the
            // tag.
            if (!hasMatch)
                throw new ExecutionFailureException($"Tag filter \"{imageBasedService.TagFilter}\" had no matches in source registry.");
        }

        args.Append($"\"{imageBasedService.RepositoryName}:{resolvedTag}\" ");

        // With nothing to chown, the command and its arguments go straight to docker after the
        // image name.
        if (chownCommands.Count == 0)
        {
            args.Append($"\"{containerStartInfo.StartInfo.FileName}\" {containerStartInfo.StartInfo.Arguments}");
        }
        else
        {
            // Otherwise the command runs through sh -c, so that the chown commands can follow it
            // inside one quoted shell string.
            args.Append($"sh -c \"\\\"{containerStartInfo.StartInfo.FileName}\\\" ");
            // Each of " ' \ $ ` ! gets a backslash, so arguments like say $X become say \$X and
            // reach the program unexpanded inside the double-quoted string.
            args.Append(DoubleQuoteEscapeCharsRegex().Replace(containerStartInfo.StartInfo.Arguments ?? string.Empty, m => $"\\{m.ValueSpan}"));
            args.Append(" && ");
            // Joined with &&, the chowns run only if the command exits 0, and sh returns the
            // failing command's exit code otherwise.
            args.AppendJoin(" && ", chownCommands);
            args.Append('"');
        }

        try
        {
            // Login happens only when both a credential name and a registry name are set;
            // otherwise the pull is anonymous.
            if (!string.IsNullOrEmpty(imageBasedService.CredentialName) && !string.IsNullOrEmpty(imageBasedService.RegistryName))
            {
                var creds = SecureCredentials.Create(imageBasedService.CredentialName, this.context);

                // Only username/password credentials can be passed to docker login, so any other
                // credential type fails the run.
                if (creds is not UsernamePasswordCredentials upc)
                    throw new ExecutionFailureException($"Credential \"{imageBasedService.CredentialName}\" was {creds.GetType().Name}; expected UsernamePasswordCredentials.");

                await this.dockerClient.Value.DockerLoginAsync(imageBasedService.RegistryName, upc.UserName, AH.Unprotect(upc.Password), cancellationToken);
            }

            var resultString = args.ToString();
            this.context.CurrentLogScope.Log(LogLevel.Debug, "Docker arguments: " + resultString);
            return await this.dockerClient.Value.DockerAsync(resultString, containerStartInfo.OutputDataReceived, containerStartInfo.ErrorDataReceived, cancellationToken);
        }
        finally
        {
            // Logout runs even when no login happened or the run threw, but not for failures
            // raised before the try, such as tag resolution.
            await this.dockerClient.Value.DockerLogoutAsync();
        }
    }

    /// <summary>
    /// Runs `id -u` on the agent and returns its captured output trimmed, or null if the process
    /// wrote nothing.
    /// </summary>
    private static async Task<string?> GetCurrentUserIdAsync(IRemoteProcessExecuter exec, Privobex.ExecutionEngine.Executer.ActiveNamedScope log, CancellationToken cancellationToken)
    {
        using var p = exec.CreateProcess(new()
        {
            FileName = "id",
            Arguments = "-u"
        });

        string? userId = null;
        p.OutputDataReceived += (s, e) => userId = AH.CoalesceString(userId, e.Data);

        await p.StartAsync(cancellationToken);
        await p.WaitAsync(cancellationToken);
        return userId?.Trim();
    }

    /// <summary>
    /// For example, "~/out/a.txt" maps to /var/buildmaster-ibs/out/a.txt. Other paths resolve only
    /// when the working directory lies inside the agent's execution base directory, and rooted
    /// paths must also lie under the working directory. Otherwise the method returns false.
    /// </summary>
    public bool TryResolveContainerPath(string relativePath, [MaybeNullWhen(false)] out string resolvedPath)
    {
        if (relativePath is not null && (relativePath.StartsWith("~\\") || relativePath.StartsWith("~/")))
        {
            resolvedPath = PathEx.MakeCanonical(PathEx.Combine('/', this.ContainerExecutionDirectory, relativePath[2..]), '/');
            return true;
        }

        var fileOps = this.context.Agent.GetService<IFileOperationsExecuter>();
        ReadOnlySpan<char> baseExecDir = PathEx.MakeCanonical(fileOps.GetExecutionBaseDirectory(this.context), fileOps.DirectorySeparator);
        ReadOnlySpan<char> relativeWorkingPath = this.context.WorkingDirectory;
        if (PathEx.IsPathRooted(relativePath))
        {
            // make path relative if it isn't already kind of relative
            if (relativePath.StartsWith(this.context.WorkingDirectory, fileOps.DirectorySeparator == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            {
                // For example, working directory C:\exec\w and path C:\exec\w\bin leave "bin".
                relativePath = relativePath[this.context.WorkingDirectory.Length..].TrimStart('/', '\\');
            }
            else
            {
                resolvedPath = null;
                return false;
            }
        }

        if (relativeWorkingPath.StartsWith(baseExecDir, fileOps.DirectorySeparator == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            // path is relative to the default working directory
            relativeWorkingPath = relativeWorkingPath[baseExecDir.Length..];
            // This checks that the prefix ends on a directory boundary. Base C:\exec with working
            // C:\exec\job leaves \job and maps to /var/buildmaster-ibs/job. With working C:\exec2,
            // the remainder "2" fails and the method returns false.
            if (relativeWorkingPath.IsEmpty || HasEndingChar(baseExecDir, fileOps.DirectorySeparator) || HasStartingChar(relativeWorkingPath, fileOps.DirectorySeparator))
            {
                // trim leading slashes
                relativeWorkingPath = relativeWorkingPath.TrimStart(fileOps.DirectorySeparator);
                var parentRelative = PathEx.MakeCanonical(PathEx.Combine('/', this.ContainerExecutionDirectory, relativeWorkingPath), '/');
                // An empty relative path yields the mapped working directory itself.
                resolvedPath = string.IsNullOrEmpty(relativePath) ? parentRelative : PathEx.Combine(parentRelative, relativePath);
                return true;
            }
        }

        resolvedPath = null;
        return false;
    }

    internal static bool HasStartingChar(ReadOnlySpan<char> s, char c) => s.Length > 0 && s[0] == c;
    internal static bool HasEndingChar(ReadOnlySpan<char> s, char c) => s.Length > 0 && s[^1] == c;

    /// <summary>
    /// These are the characters that keep a special meaning inside a double-quoted sh string, plus
    /// the single quote.
    /// </summary>
    [GeneratedRegex("[\"'\\\\$`!]")]
    private static partial Regex DoubleQuoteEscapeCharsRegex();
}
