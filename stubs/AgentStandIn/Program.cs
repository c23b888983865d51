// Stands in for a remote Privobex agent, the program that runs on the servers that BuildMaster deploys to (these
// machines have none). It speaks the agent protocol of Privobex.Agents (007) with its AgentListener and command
// dispatchers, and does the work of the commands for real on this machine: it runs processes, reports its
// environment and installed agent, and installs the agent updates that BuildMaster sends (under --root).
//   push (BuildMaster connects to it):   AgentStandIn --port 46336 [--address 127.0.0.1] [--key <32 or 64 hex>] [--root <dir>]
//   pull (it dials BuildMaster's listener): AgentStandIn --pull 127.0.0.1:46337 --id <hex unique id> [--root <dir>]
//   hosted (one command, as BuildMaster runs the agent it uploads over SSH or PowerShell):
//                                          AgentStandIn --run-command <request file> <response file>
// In push mode it prints "Listening on <address>:<port>" once it listens; in pull mode "Connected to <host>:<port>"
// each time the listener accepts it.
using System.Net;
using Privobex.Agents;
using Privobex.Agents.StandIn;

if (args.Length == 3 && args[0] == "--run-command")
    return await new HostedCommand(new StandInEnvironment(Path.Combine(AppContext.BaseDirectory, "Agents"))).RunAsync(args[1], args[2]);

var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
for (int i = 0; i + 1 < args.Length; i += 2)
    options[args[i].TrimStart('-')] = args[i + 1];

var environment = new StandInEnvironment(options.GetValueOrDefault("root") ?? Path.Combine(AppContext.BaseDirectory, "Agents"));

if (options.TryGetValue("pull", out var listener))
{
    var (host, port) = (listener[..listener.LastIndexOf(':')], int.Parse(listener[(listener.LastIndexOf(':') + 1)..]));
    var uniqueId = Convert.FromHexString(options["id"]);
    await PullAgent.RunAsync(host, port, uniqueId, environment);
}
else
{
    var address = IPAddress.Parse(options.GetValueOrDefault("address") ?? "127.0.0.1");
    int port = int.Parse(options.GetValueOrDefault("port") ?? "46336");
    var key = options.TryGetValue("key", out var hex) ? AgentEndpoint.ParseEncryptionKey(hex) : null;
    using var pushListener = new PushAgentListener(address, port, key, environment);
    var listening = pushListener.WaitForConnectionsAsync();
    Console.WriteLine($"Listening on {address}:{port}");
    await listening;
}

return 0;
