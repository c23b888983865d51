/*
 * Accepts TCP connections, answers each handshake with the command assembly's version, dispatches
 * its messages, then disposes it, logging any failure to standard error.
 */
using System.Net;
using System.Net.Sockets;
using Privobex.Agents.Connections;

namespace Privobex.Agents.StandIn;

/// <summary>Accepts BuildMaster's connections (push mode) and runs their commands.</summary>
internal sealed class PushAgentListener(IPAddress address, int port, byte[]? encryptionKey, StandInEnvironment environment)
    : AgentListener<PushAgentServerConnection>(address, port)
{
    public override TimeSpan HandshakeTimeout => TimeSpan.FromSeconds(30);
    public override int MaxConcurrentHandshakes => 20;

    protected override void LogDebug(string message) => Console.WriteLine(message);
    protected override void LogInfo(string message) => Console.WriteLine(message);
    protected override void LogError(string message) => Console.Error.WriteLine(message);

    protected override PushAgentServerConnection CreateConnection(TcpClient tcpClient) => new(tcpClient, encryptionKey, environment);
    protected override Task OnHandshakeReceivedAsync(PushAgentServerConnection channel, CancellationToken cancellationToken) =>
        channel.AcceptAsync(typeof(AgentCommand).Assembly.GetName().Version!, cancellationToken);

    protected override async Task ProcessIncomingMessagesAsync(PushAgentServerConnection channel)
    {
        using (channel)
        {
            try
            {
                await channel.ProcessMessagesAsync(AgentCommandDispatcher.ProductDispatcher);
            }
            catch (Exception ex)
            {
                this.LogError($"Connection from {channel.TcpEndPoint} ended: {ex.Message}");
            }
        }
    }
}
