using Privobex.Agents.Connections;

namespace Privobex.Agents.StandIn;

/// <summary>Dials BuildMaster's agent listener (pull mode), runs the commands it sends, and dials again when the connection ends.</summary>
internal static class PullAgent
{
    public static async Task RunAsync(string hostName, int port, byte[] uniqueId, StandInEnvironment environment)
    {
        while (true)
        {
            try
            {
                // the listener's certificate is its own self-made one: this agent trusts whichever it presents
                using var connection = await PullAgentClientConnection.ConnectAsync(hostName, port, uniqueId, environment, (_, _, _, _) => true, default);
                Console.WriteLine($"Connected to {hostName}:{port}");
                await connection.ProcessMessagesAsync(AgentCommandDispatcher.ProductDispatcher);
                Console.WriteLine("Disconnected.");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Connection to {hostName}:{port} failed: {ex.Message}");
            }

            await Task.Delay(TimeSpan.FromSeconds(2));
        }
    }
}
