/*
 * Connects to a server over PowerShell remoting and exposes it as an agent connection. File
 * operations and process execution come straight from the PowerShell client. Method and job
 * execution need a hosted agent process on the target, which GetRemoteHostAsync deploys and caches
 * for the current client. A restart calls InitiateShutdown through that hosted process. Completion
 * is then detected by connecting a new client, which also drops the cached host so it is rebuilt
 * against the new client.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Agents.Hosting;
using Privobex.Agents.PowerShell;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.PowerShell;
using Privobex.BuildMaster.Extensibility.Agents.Tcp;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility;
using Privobex.IO;

#nullable enable

namespace Privobex.BuildMaster.Windows.ServiceApplication.Agents;

internal sealed class PowerShellAgentConnection : AgentConnection
{
    private readonly PowerShellConnectionInfo connectionInfo;
    private ScriptableRemoteAgentHost? remoteHost;
    private bool disposed;

    private PowerShellAgentConnection(PowerShellConnectionInfo connectionInfo, PowerShellAgentClient client) : base()
    {
        this.connectionInfo = connectionInfo;
        this.Client = client;
    }

    public override string Endpoint => this.connectionInfo.EndpointUrl;
    internal PowerShellAgentClient Client { get; private set; }

    /// <summary>
    /// A non-empty WSManUrl wins over ServerName and must be absolute, or the Uri constructor
    /// throws. Otherwise ServerName is expected to be set. TimeoutMinutes is converted to a
    /// TimeSpan, so 5 becomes five minutes.
    /// </summary>
    public static async ValueTask<AgentConnection> CreateAsync(PowerShellAgent agent, bool connect, CancellationToken cancellationToken)
    {
        var credentials = agent.GetCredentials();
        var wsManUrl = string.IsNullOrEmpty(agent.WSManUrl) ? null : new Uri(agent.WSManUrl, UriKind.Absolute);
        var connInfo = wsManUrl != null
            ? PowerShellConnectionInfo.Create(wsManUrl, credentials?.UserName, credentials?.Password, agent.TempPath, TimeSpan.FromMinutes(agent.TimeoutMinutes))
            : PowerShellConnectionInfo.Create(agent.ServerName!, credentials?.UserName, credentials?.Password, agent.TempPath, TimeSpan.FromMinutes(agent.TimeoutMinutes));

        var client = await PowerShellAgentClient.ConnectAsync(connInfo).ConfigureAwait(false);
        return new PowerShellAgentConnection(connInfo, client);
    }

    /// <summary>
    /// Forces the hosted agent to be deployed and cached now rather than on the first method or job
    /// request; the host itself is discarded here.
    /// </summary>
    public async Task EnsureHostedAgentAsync() => await this.GetRemoteHostAsync().ConfigureAwait(false);

    public Task<AgentEnvironmentInfo> GetEnvironmentInfoAsync() => this.Client.GetEnvironmentInfoAsync();

    /// <summary>
    /// File operations and the process executer need no hosted agent. The method and job executers
    /// are the hosted process, so the first request for either can copy binaries to the target. Any
    /// other type yields null.
    /// </summary>
    protected override async ValueTask<object?> TryGetServiceInternalAsync(Type serviceType)
    {
        if (serviceType == typeof(IFileOperationsExecuter))
            return this.Client.GetFileOps();
        else if (serviceType == typeof(IRemoteProcessExecuter))
            return this.Client;
        else if (serviceType == typeof(IRemoteMethodExecuter) || serviceType == typeof(IRemoteJobExecuter))
            return await (await GetRemoteHostAsync().ConfigureAwait(false)).GetHostProcessAsync().ConfigureAwait(false);
        else
            return null;
    }

    /// <summary>
    /// The hosted agent is disposed before the client it was built on; a second call only reaches
    /// base.Dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!this.disposed)
        {
            if (disposing)
            {
                this.remoteHost?.Dispose();
                this.Client.Dispose();
            }

            this.disposed = true;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Runs WindowsServerRestarter.InitiateShutdown on the target through the hosted agent, which
    /// is created first if needed. The grace period is truncated to whole seconds, so 90.7 s
    /// becomes 90. A non-empty returned error string becomes an ExecutionFailureException.
    /// </summary>
    protected override async Task InitiateRestartAsync(TimeSpan gracePeriod, CancellationToken cancellationToken)
    {
        string? error = await RemoteMethodExecuter.InvokeFuncAsync((IRemoteMethodExecuter)await this.TryGetServiceAsync(typeof(IRemoteMethodExecuter)).ConfigureAwait(false),
            WindowsServerRestarter.InitiateShutdown,
            "Script requires a server restart.",
            (int)gracePeriod.TotalSeconds
        ).ConfigureAwait(false);

        if (!string.IsNullOrEmpty(error))
            throw new ExecutionFailureException("Server restart failed: " + error);
    }
    /// <summary>
    /// Meant for repeated polling. A successful connect means the server is back, and any exception
    /// means it is not yet.
    /// </summary>
    protected override async ValueTask<bool> IsFinishedRestartingAsync(CancellationToken cancellationToken)
    {
        try
        {
            var newClient = await PowerShellAgentClient.ConnectAsync(this.connectionInfo).ConfigureAwait(false);
            // The old host is cleared before the client is swapped, so the next GetRemoteHostAsync
            // builds a fresh host against the new client.
            var oldHost = this.remoteHost;
            this.remoteHost = null;
            this.Client = newClient;
            oldHost?.Dispose();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private async ValueTask<ScriptableRemoteAgentHost> GetRemoteHostAsync()
    {
        // Built once per client and kept only after its binaries are in place; later calls reuse
        // it.
        if (this.remoteHost is null)
        {
            // Only extensions that loaded from a rooted path are offered, keyed by file name
            // without extension; two such files with the same name would make ToDictionary throw.
            var localExtensions = ExtensionsManager.GetExtensions().Where(f => f.LoadResult.Loaded && PathEx.IsPathRooted(f.Path)).ToDictionary(f => Path.GetFileNameWithoutExtension(PathEx.GetFileName(f.Path)));
            // Each extension is described to the host by name, size and last-write UTC time.
            var localExtensionFiles = localExtensions.Values.Select(f => FileEx.GetInfo(f.Path)).Select(f => new AgentExtensionInfo(Path.GetFileNameWithoutExtension(f.Name), f.Size, f.LastWriteTimeUtc));

            var client = this.Client;
            var environmentInfo = await client.GetEnvironmentInfoAsync();
            // A missing environment report is treated as Windows.
            var platform = environmentInfo?.Platform ?? PrivobexAgentPlatform.Windows;
            // The executable name and expected digest follow the platform. Reading the digest may
            // build the update package the first time.
            var host = new ScriptableRemoteAgentHost(client.TempPath, platform == PrivobexAgentPlatform.Windows ? "BuildMaster.Agent.exe" : "BuildMaster.Agent", platform == PrivobexAgentPlatform.Windows ? AgentBinaries.Win64Digest : AgentBinaries.Linux64Digest, client.GetFileOps(), (IRemoteProcessExecuter)client);
            // The package factory and the file opener are only handed over here. The opener finds
            // each extension by the name sent in localExtensionFiles.
            await host.EnsureAgentBinariesAsync(() => AgentBinaries.GetAgentUpdatePackage(platform), localExtensionFiles, f => FileEx.Open(localExtensions[f].Path, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.Asynchronous | FileOptions.SequentialScan)).ConfigureAwait(false);
            this.remoteHost = host;
        }

        return this.remoteHost;
    }
}
