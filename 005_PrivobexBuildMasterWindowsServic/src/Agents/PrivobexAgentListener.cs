/*
 * Runs the pull-agent server on all IPv4 addresses at the configured port, created once and only
 * when the listener is enabled in configuration. It presents a certificate found by the configured
 * thumbprint. Each incoming connection is recorded in the database, and its row id is kept on the
 * connection under "id". An agent is accepted only when its identifier matches a server configured
 * as a PullTcpAgent; otherwise the row is marked "R" and the connection is refused. A disconnect
 * marks the row "D".
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Tcp;
using Privobex.Data;
using Privobex.Diagnostics;

#nullable enable

namespace Privobex.BuildMaster.Windows.ServiceApplication.Agents;

internal sealed class PrivobexAgentListener : PrivobexPullAgentServer
{
    /// <summary>
    /// Lazy creates the listener on first use of Instance. When the listener is disabled the value
    /// is null, and Instance throws instead of returning it.
    /// </summary>
    private static readonly Lazy<PrivobexAgentListener?> instance = new(CreateListener);
    private static readonly IMessage logTemplate = Logger.CreateTemplate("Agent Listener");

    public PrivobexAgentListener(int port) : base(IPAddress.Any, port)
    {
    }

    public static PrivobexAgentListener Instance => instance.Value ?? throw new InvalidOperationException("The agent listener is not enabled.");

    public override void Log(IMessage message) => Logger.Log(message, logTemplate);

    /// <summary>
    /// Looks up the certificate in the local machine store (on Linux, where .NET has no machine
    /// store of personal certificates, the service user's) by thumbprint, ignoring case; a blank
    /// setting or no match throws.
    /// </summary>
    protected override X509Certificate GetCertificate()
    {
        string? thumbprint = BuildMasterConfig.Agents.ListenerCertificateThumbprint;
        if (string.IsNullOrWhiteSpace(thumbprint))
            throw new InvalidOperationException("ListenerCertificateThumbprint configuration value is not set.");

        using var storeWrapper = new X509StoreWrapper(new X509Store(OperatingSystem.IsWindows() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser));
        // Without ReadWrite the store opens read-only, and OpenExistingOnly makes the call fail if
        // the store does not exist.
        storeWrapper.Value.Open(OpenFlags.OpenExistingOnly);

        foreach (var cert in storeWrapper.Value.Certificates)
        {
            if (string.Equals(cert.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
                return cert;
        }

        throw new InvalidOperationException("Could not find a certificate with the specified thumbprint.");
    }

    /// <summary>
    /// Every server is fetched. The ordinal text check on the stored configuration cheaply skips
    /// non-pull servers before each agent is deserialized, and the first matching identifier
    /// accepts the connection.
    /// </summary>
    protected override async Task ValidateConnectionAsync(PullAgentHostIdentifier hostIdentifier, IPullConnection connection, CancellationToken cancellationToken)
    {
        var servers = await DB.Servers_GetServersAsync();
        foreach (var server in servers.Where(s => s.Agent_Configuration.Contains("Privobex.BuildMaster.Extensibility.Agents.Tcp.PullTcpAgent", StringComparison.Ordinal)).ToList())
        {
            // Each deserialized agent is disposed at the end of its iteration, whether or not it
            // matched.
            using var agent = BuildMasterAgent.Create(server);
            if (agent is PullTcpAgent pullAgent && pullAgent.UniqueId is not null && new PullAgentHostIdentifier(pullAgent.UniqueId).Equals(hostIdentifier))
                return;
        }

        // The refusal is written only when a row id was stored at receipt; the exception is thrown
        // either way.
        if (connection.TryGetValue("id", out object? idObj) && idObj is int connectionId)
            DB.AgentConnections_UpdateConnection(connectionId, DateTime.UtcNow, "R", "Connection refused from unknown Privobex Agent.");

        throw new AgentConnectionException("Connection refused from unknown Privobex Agent.");
    }
    protected override void OnConnectionReceived(IPullConnection connection)
    {
        // The created id may be null. In that case the later lookups fail the "is int" test and
        // the status updates are skipped.
        int? id = DB.AgentConnections_CreateConnection(connection.EndPoint.ToString());
        connection.SetValue("id", id);
    }
    protected override void OnDisconnected(IPullConnection connection)
    {
        if (connection.TryGetValue("id", out object? idObj) && idObj is int connectionId)
            DB.AgentConnections_UpdateConnection(connectionId, DateTime.UtcNow, "D", null);
    }

    private static PrivobexAgentListener? CreateListener()
    {
        if (!BuildMasterConfig.Agents.ListenerEnabled)
            return null;

        return new PrivobexAgentListener(BuildMasterConfig.Agents.ListenerPort);
    }
    /// <summary>
    /// Lets a using statement dispose the store; Dispose tolerates a null store.
    /// </summary>
    private readonly struct X509StoreWrapper(X509Store store) : IDisposable
    {
        public X509Store Value { get; } = store;

        public void Dispose() => this.Value?.Dispose();
    }
}
