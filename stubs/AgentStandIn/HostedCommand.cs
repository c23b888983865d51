using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;

namespace Privobex.Agents.StandIn;

/// <summary>
/// The hosted agent's one-command mode (--run-command), as BuildMaster runs it on servers that it reaches over SSH or
/// PowerShell: the request file holds a message code (Int32) and a command; what the command posts while it runs is
/// written to standard output as "data:" and Base64 lines, and its response goes to the response file.
/// </summary>
internal sealed class HostedCommand(IMetaAgentEnvironment environment) : IClientConnection
{
    public IMetaAgentEnvironment MetaAgentEnvironment => environment;
    public string? GetDefaultInstanceId() => null;

    public async Task<int> RunAsync(string requestPath, string responsePath)
    {
        using var request = new MemoryStream(await File.ReadAllBytesAsync(requestPath));
        int code = request.ReadInt32();
        var dispatcher = AgentCommandDispatcher.MetaDispatcher.HasCommand(code) ? AgentCommandDispatcher.MetaDispatcher : AgentCommandDispatcher.ProductDispatcher;
        var response = await dispatcher.ExecuteCommandAsync(code, new OffsetStream(request, 4), this, (id, data) =>
        {
            lock (this)
                Console.WriteLine("data:" + Convert.ToBase64String(PendingCommands.WithId(id, data)));
        });

        await using var output = File.Create(responsePath);
        if (response != null)
            await response.CopyToAsync(output);
        return 0;
    }
}
