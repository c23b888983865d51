/*
 * Wraps an SSH connection to a build agent as an AgentConnection. CreateAsync turns the agent's
 * stored credential into SSH password or private-key credentials, connects a client and wraps it.
 * File operations and process execution are served directly by that client. Method and job
 * execution go through a remote agent host that is built lazily on first need: it detects the
 * remote platform, then ensures the agent binaries and the locally loaded extensions in the remote
 * temp path. Dispose releases the host and client once, and restarts are rejected.
 */
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Ssh;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.Credentials;
using Privobex.IO;
using SshCredentials = Privobex.Agents.Ssh.SshCredentials;
using SshConnectionInfo = Privobex.Agents.Ssh.SshConnectionInfo;
using SftpException = Privobex.Agents.Ssh.SftpException;
using SshPasswordCredentials = Privobex.Agents.Ssh.SshPasswordCredentials;
using SshPrivateKeyCredentials = Privobex.Agents.Ssh.SshPrivateKeyCredentials;
using SshAgentClient = Privobex.Agents.Ssh.SshAgentClient;
using Privobex.Agents;
using Privobex.Agents.Hosting;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Agents;

internal sealed class SshAgentConnection : AgentConnection
{
    private readonly SshConnectionInfo connectionInfo;
    private ScriptableRemoteAgentHost? remoteHost;
    private bool disposed;

    private SshAgentConnection(SshAgentClient client, SshConnectionInfo connectionInfo, bool simulated)
    {
        this.connectionInfo = connectionInfo;
        this.Client = client;
    }

    internal SshAgentClient Client { get; }
    /// <summary>
    /// For host "build01" on port 22 this yields "build01:22".
    /// </summary>
    public override string Endpoint => $"{this.connectionInfo.HostName}:{this.connectionInfo.Port}";

    public static async ValueTask<AgentConnection> CreateAsync(SshAgent agent, bool connect, CancellationToken cancellationToken)
    {
        // A null result, from an unrecognised credential type, is passed into the connection info
        // unchanged.
        SshCredentials credentials = GetSshCredentials(agent);
        var connectionInfo = new SshConnectionInfo(agent.AgentHostName, agent.AgentTempPath, credentials, port: agent.Port);
        var sshAgentClient = await SshAgentClient.ConnectAsync(connectionInfo, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        return new SshAgentConnection(sshAgentClient, connectionInfo, simulated: false);
    }

    /// <summary>
    /// Forces the lazy host setup; updateStarted only takes effect on the call that actually builds
    /// the host, because later calls return the cached one.
    /// </summary>
    public async Task EnsureHostedAgentAsync(Func<Task>? updateStarted = null)
    {
        _ = await GetRemoteHostAsync(updateStarted).ConfigureAwait(continueOnCapturedContext: false);
    }

    public Task<AgentEnvironmentInfo> GetEnvironmentInfoAsync()
    {
        return this.Client.GetEnvironmentInfoAsync();
    }

    protected override void Dispose(bool disposing)
    {
        // The flag makes repeated calls release the host and client only once, while the base
        // class's Dispose still runs every time.
        if (!this.disposed)
        {
            if (disposing)
            {
                // The host is null if no method or job executer was ever requested.
                this.remoteHost?.Dispose();
                this.Client.Dispose();
            }
            this.disposed = true;
        }
        base.Dispose(disposing);
    }
    protected override async ValueTask<object?> TryGetServiceInternalAsync(Type serviceType)
    {
        // Both file interfaces are answered by the same GetFileOps call.
        if (serviceType == typeof(IFileOperationsExecuter) || serviceType == typeof(ILinuxFileOperationsExecuter))
        {
            return this.Client.GetFileOps();
        }
        if (serviceType == typeof(IRemoteProcessExecuter))
        {
            return this.Client;
        }
        if (serviceType == typeof(IRemoteMethodExecuter) || serviceType == typeof(IRemoteJobExecuter))
        {
            // First obtains or builds the remote host, then asks it for its host process, which
            // serves both executer types.
            return await (await this.GetRemoteHostAsync().ConfigureAwait(continueOnCapturedContext: false)).GetHostProcessAsync().ConfigureAwait(continueOnCapturedContext: false);
        }
        // Null tells the caller that this service type is not offered.
        return null;
    }

    protected override Task InitiateRestartAsync(TimeSpan gracePeriod, CancellationToken cancellationToken)
    {
        throw new NotSupportedException("SSH agents cannot currently be restarted.");
    }

    protected override ValueTask<bool> IsFinishedRestartingAsync(CancellationToken cancellationToken)
    {
        throw new NotSupportedException("SSH agents cannot currently be restarted.");
    }

    private static SshCredentials? GetSshCredentials(SshAgent agent)
    {
        // Matches on the runtime type of the resolved credential; anything else, including null,
        // falls to the default branch.
        switch (SecureCredentials.TryCreate(agent.CredentialName, (ICredentialResolutionContext)new CredentialResolutionContext(null, null)))
        {
            case UsernamePasswordCredentials usernamePasswordCredentials:
                return new SshPasswordCredentials(usernamePasswordCredentials.UserName, usernamePasswordCredentials.Password);
            case PrivateKeyCredentials privateKeyCredentials:
                return new SshPrivateKeyCredentials(privateKeyCredentials.UserName, privateKeyCredentials.PrivateKey, privateKeyCredentials.Passphrase);
            default:
                return null;
        }
    }

    private async ValueTask<ScriptableRemoteAgentHost> GetRemoteHostAsync(Func<Task>? updateStarted = null)
    {
        // The host is cached once it is assigned, so the setup below runs at most once per
        // connection unless it throws first.
        if (this.remoteHost == null)
        {
            try
            {
                // Keys are base file names, so "/ext/Foo.upack" becomes "Foo"; two loaded
                // extensions with the same base name make ToDictionary throw ArgumentException.
                Dictionary<string, PrivobexExtension> localExtensions = ExtensionsManager.GetExtensions().Where((PrivobexExtension f) => f.LoadResult.Loaded && PathEx.IsPathRooted(f.Path)).ToDictionary((PrivobexExtension f) => Path.GetFileNameWithoutExtension(PathEx.GetFileName(f.Path)));
                // Each entry carries the name, size and last-write time that are sent for
                // comparison with the remote copies.
                IEnumerable<AgentExtensionInfo> localExtensionFiles = from f in localExtensions.Values.Select((PrivobexExtension f) => FileEx.GetInfo(f.Path))
                                                                      select new AgentExtensionInfo(Path.GetFileNameWithoutExtension(f.Name), f.Size, f.LastWriteTimeUtc);
                SshAgentClient client = this.Client;
                AgentEnvironmentInfo? environment = await client.GetEnvironmentInfoAsync();
                // If no environment info comes back, Linux is assumed.
                PrivobexAgentPlatform platform = environment?.Platform ?? PrivobexAgentPlatform.Linux;
                // Any non-Linux platform gets the ".exe" file name and the Win64 digest.
                this.remoteHost = new ScriptableRemoteAgentHost(client.TempPath, (platform == PrivobexAgentPlatform.Linux) ? "BuildMaster.Agent" : "BuildMaster.Agent.exe", (platform == PrivobexAgentPlatform.Linux) ? AgentBinaries.Linux64Digest : AgentBinaries.Win64Digest, client.GetFileOps(), client);
                // The open callback looks names up in localExtensions, so it only works for names
                // built by the same base-name rule used for its keys.
                await this.remoteHost.EnsureAgentBinariesAsync(() => AgentBinaries.GetAgentUpdatePackage(platform), localExtensionFiles, (string f) => FileEx.Open(localExtensions[f].Path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.SequentialScan | FileOptions.Asynchronous), updateStarted).ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (SftpException ex) when (ex.SftpErrorCode == 3)
            {
                // SFTP status code 3 means permission denied; the message may start with an empty
                // user name when no credentials were resolved.
                throw new InvalidOperationException(this.connectionInfo.Credentials?.UserName + " does not have permission to write to configured temp directory (" + this.connectionInfo.TempPath + ").", ex);
            }
        }
        return this.remoteHost;
    }
}
