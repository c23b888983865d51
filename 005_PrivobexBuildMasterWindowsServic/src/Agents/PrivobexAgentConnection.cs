/*
 * Wraps a Privobex agent TCP client that is either dialed out to a host and port (TcpAgent) or
 * taken from the pull listener for an agent that connected in (PullTcpAgent). Process, job and
 * method requests are forwarded to the client, and the connection itself is handed out as those
 * executers. File operations get a Linux or Windows executer chosen from the platform the agent
 * reports. A restart runs InitiateShutdown through the connection's own method executer, and
 * reconnect attempts decide when it has finished.
 */
using System;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Tcp;
using Privobex.ExecutionEngine.Executer;

#nullable enable

namespace Privobex.BuildMaster.Windows.ServiceApplication.Agents;

/// <summary>
/// Agent connection over an Privobex agent TCP client; it serves as its own process, job and method
/// executer.
/// </summary>
internal sealed class PrivobexAgentConnection : AgentConnection, IRemoteProcessExecuter, IRemoteJobExecuter, IRemoteMethodExecuter
{
    private readonly PrivobexAgentClient client;
    private bool disposed;

    /// <summary>
    /// The connection takes ownership of the client and disposes it in Dispose.
    /// </summary>
    public PrivobexAgentConnection(PrivobexAgentClient client) : base() => this.client = client;

    public override string Endpoint => this.client.Endpoint.HostName + ":" + this.client.Endpoint.Port;
    public int? ProtocolVersion => this.client?.ProtocolVersion;

    /// <summary>
    /// When connect is false, the client is wrapped without connecting. A missing InstanceId on the
    /// agent falls back to the configured one. Any failure disposes the client before rethrowing,
    /// so the caller never receives a half-built client.
    /// </summary>
    public static async ValueTask<AgentConnection> CreateAsync(TcpAgent agent, bool connect, CancellationToken cancellationToken)
    {
        var endpoint = new AgentEndpoint(agent.HostName, agent.Port, agent.EncryptionKey);
        var client = new PrivobexAgentClient(AgentType.BuildMaster, endpoint, agent.InstanceId ?? BuildMasterConfig.Agents.InstanceId);
        try
        {
            if (connect)
                await client.ConnectAsync(agent.Isolated, agent.UserName, agent.Password, cancellationToken);

            return new PrivobexAgentConnection(client);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }
    /// <summary>
    /// The pull client is always connected, whatever connect says. Instance throws
    /// InvalidOperationException when the listener is disabled, and UniqueId is expected to be set.
    /// </summary>
    public static async ValueTask<AgentConnection> CreateAsync(PullTcpAgent agent, bool connect, CancellationToken cancellationToken)
    {
        var client = PrivobexAgentListener.Instance.GetAgent(AgentType.BuildMaster, new PullAgentHostIdentifier(agent.UniqueId!));
        try
        {
            await client.ConnectAsync(agent.Isolated, agent.UserName, agent.Password, cancellationToken);
            return new PrivobexAgentConnection(client);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// No call is made to the agent; the client's EnvironmentInfo property value is wrapped in a
    /// completed task.
    /// </summary>
    public Task<AgentEnvironmentInfo> GetEnvironmentInfoAsync() => Task.FromResult(this.client.EnvironmentInfo);

    protected override void Dispose(bool disposing)
    {
        if (!this.disposed)
        {
            if (disposing)
                this.client.Dispose();

            this.disposed = true;
        }
    }

    /// <summary>
    /// The lookup runs Environment.GetEnvironmentVariable on the agent's machine, not locally. A
    /// null or empty name throws before anything is sent.
    /// </summary>
    Task<string> IRemoteProcessExecuter.GetEnvironmentVariableValueAsync(string name)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentNullException(nameof(name));

        return RemoteMethodExecuter.InvokeFuncAsync(this.client, Environment.GetEnvironmentVariable, name);
    }
    IRemoteProcess IRemoteProcessExecuter.CreateProcess(RemoteProcessStartInfo startInfo) => this.client.CreateProcess(startInfo);
    Task<object> IRemoteJobExecuter.ExecuteJobAsync(RemoteJob job, CancellationToken cancellationToken) => this.client.ExecuteJobAsync(job);
    Task<object> IRemoteMethodExecuter.InvokeMethodAsync(MethodBase method, object instance, object[] parameters) => this.client.InvokeMethodAsync(method, instance, parameters);
    /// <summary>
    /// A Linux agent gets the Linux executer for either file-operations interface. A Windows agent
    /// gets RemoteFileOperationsExecuter only for IFileOperationsExecuter, so asking it for
    /// ILinuxFileOperationsExecuter falls through to null.
    /// </summary>
    protected override ValueTask<object> TryGetServiceInternalAsync(Type serviceType)
    {
        if (serviceType == typeof(IFileOperationsExecuter) || serviceType == typeof(ILinuxFileOperationsExecuter))
        {
            if (this.client.EnvironmentInfo.Platform == PrivobexAgentPlatform.Linux)
                return new ValueTask<object>(new RemoteLinuxFileOperationsExecuter(this.client));
            else if (serviceType == typeof(IFileOperationsExecuter))
                return new ValueTask<object>(new RemoteFileOperationsExecuter(this.client));
        }
        else if (serviceType == typeof(IRemoteProcessExecuter) || serviceType == typeof(IRemoteJobExecuter) || serviceType == typeof(IRemoteMethodExecuter))
        {
            return new ValueTask<object>(this);
        }

        // A null result tells the base class this connection does not offer the requested service.
        return new ValueTask<object>((object?)null!);
    }
    /// <summary>
    /// Non-Windows agents are refused before anything is sent. The grace period is truncated to
    /// whole seconds, and a non-empty error from the agent becomes an ExecutionFailureException.
    /// </summary>
    protected override async Task InitiateRestartAsync(TimeSpan gracePeriod, CancellationToken cancellationToken)
    {
        if (this.client.EnvironmentInfo.Platform != PrivobexAgentPlatform.Windows)
            throw new NotSupportedException("Hosted agent restart is currently only supported on Windows servers.");

        string? error = await RemoteMethodExecuter.InvokeFuncAsync(
            this,
            WindowsServerRestarter.InitiateShutdown,
            "Script requires a server restart.",
            (int)gracePeriod.TotalSeconds
        ).ConfigureAwait(false);

        if (!string.IsNullOrEmpty(error))
            throw new ExecutionFailureException("Server restart failed: " + error);
    }
    /// <summary>
    /// A reconnect that fails for one of the three listed reasons, or with a socket error, reads as
    /// still restarting. Other exceptions propagate to the caller.
    /// </summary>
    protected override async ValueTask<bool> IsFinishedRestartingAsync(CancellationToken cancellationToken)
    {
        try
        {
            await this.client.ConnectAsync().ConfigureAwait(false);
            return true;
        }
        catch (AgentConnectionException ex) when (ex.Reason is AgentConnectionError.WrongServerType or AgentConnectionError.CouldNotConnect or AgentConnectionError.CredentialMismatch)
        {
            return false;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
