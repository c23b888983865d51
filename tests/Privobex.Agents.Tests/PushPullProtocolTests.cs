/*
 * Exercises the push and pull agent protocols end to end over loopback TCP, with real processes,
 * jobs, file operations and agent updates on the agent side. For push, PushListener accepts
 * connections with the shared key and a FolderEnvironment, answers the handshake with a fixed
 * server version, and passes each connection's messages to the product dispatcher.
 * PushAgentClientConnection connects from the test side. For pull the roles turn around: a plain
 * TcpListener acts as the server, the agent dials it, and the server runs commands on session
 * channels. Each test instance creates its own temporary root folder and random 32-byte key, and
 * Dispose deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Agents.Commands;
using Privobex.Agents.Commands.Product;
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;
using Xunit;

namespace Privobex.Agents.Tests
{
    /// <summary>An agent's meta environment that hosts the BuildMaster agent in a folder.</summary>
    internal sealed class FolderEnvironment(string root) : IMetaPushAgentEnvironment, IMetaPullAgentEnvironment
    {
        /// <summary>
        /// Counter behind CreateSession. Interlocked.Increment makes the first session 1 and the
        /// second 2, even when sessions are created concurrently.
        /// </summary>
        private int sessions;
        /// <summary>
        /// Only the two types matched here get a root path, a subfolder of the test root. Any other
        /// type throws AgentUnavailableException, which the push test uses to check that agent
        /// errors come back as the same exception.
        /// </summary>
        public string GetAgentRootPath(AgentType agentType) => agentType is AgentType.BuildMaster or AgentType.Either ? Path.Combine(root, "BuildMaster") : throw new AgentUnavailableException(agentType);
        /// <summary>
        /// Setting the context only validates the product by resolving its root path, so an
        /// unsupported product fails here and nothing is stored.
        /// </summary>
        public void SetConnectionContext(IConnectionContext context) => this.GetAgentRootPath(context.Product);
        public int CreateSession(IConnectionContext context)
        {
            // Validates the product the same way before a number is handed out, so a rejected
            // product uses up no session number.
            this.GetAgentRootPath(context.Product);
            return Interlocked.Increment(ref this.sessions);
        }
        /// <summary>
        /// Ending a session does nothing; session numbers just keep counting up.
        /// </summary>
        public void TerminateSession(int sessionId) { }
    }

    /// <summary>
    /// Push-agent listener on loopback; every accepted connection gets the shared key and the same
    /// environment.
    /// </summary>
    internal sealed class PushListener(int port, byte[] key, IMetaAgentEnvironment environment) : AgentListener<PushAgentServerConnection>(IPAddress.Loopback, port)
    {
        public override TimeSpan HandshakeTimeout => TimeSpan.FromSeconds(5);
        public override int MaxConcurrentHandshakes => 4;
        protected override void LogDebug(string message) { }
        protected override void LogInfo(string message) { }
        protected override void LogError(string message) { }
        protected override PushAgentServerConnection CreateConnection(TcpClient tcpClient) => new(tcpClient, key, environment);
        /// <summary>
        /// Accepts a good handshake with server version 7.1.2, which the push tests read back as
        /// ServerVersion or MetaServerVersion.
        /// </summary>
        protected override Task OnHandshakeReceivedAsync(PushAgentServerConnection channel, CancellationToken cancellationToken) => channel.AcceptAsync(new Version(7, 1, 2), cancellationToken);
        /// <summary>
        /// Messages on an accepted connection go to the product dispatcher, and the connection is
        /// disposed once ProcessMessagesAsync completes.
        /// </summary>
        protected override async Task ProcessIncomingMessagesAsync(PushAgentServerConnection channel)
        {
            using (channel)
                await channel.ProcessMessagesAsync(AgentCommandDispatcher.ProductDispatcher);
        }
    }

    /// <summary>
    /// Minimal remote job: it logs one Information message with its Name and returns the sum of
    /// Values, so [1, 2, 3] with name three gives 6 and the line "summing three".
    /// </summary>
    public sealed class SumJob : RemoteJob
    {
        public int[] Values { get; set; }
        public string Name { get; set; }
        public override Task<object> ExecuteAsync(CancellationToken cancellationToken)
        {
            this.Log(Privobex.Diagnostics.MessageLevel.Information, "summing " + this.Name);
            return Task.FromResult<object>(this.Values.Sum());
        }
    }

    public sealed class PushPullProtocolTests : IDisposable
    {
        /// <summary>
        /// Each test gets a fresh temporary folder for agent files and a fresh random 32-byte key,
        /// shared by the listener and the clients.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("agents-tests-").FullName;
        private readonly byte[] key = RandomNumberGenerator.GetBytes(32);

        public void Dispose() => Directory.Delete(this.root, true);

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Starts the accept loop without awaiting it, then pauses 100 ms so the listener is
        /// accepting before the test connects. The caller owns the returned listener and disposes
        /// it.
        /// </summary>
        private async Task<(PushListener, int)> StartAgentAsync()
        {
            int port = FreePort();
            var listener = new PushListener(port, this.key, new FolderEnvironment(this.root));
            _ = listener.WaitForConnectionsAsync();
            await Task.Delay(100);
            return (listener, port);
        }

        [Fact]
        public async Task PushClientRunsProcessOnAgent()
        {
            var (listener, port) = await this.StartAgentAsync();
            using var _ = listener;
            // Connects with the same key as the listener; the handshake reports the server version
            // set in PushListener.
            using var connection = await PushAgentClientConnection.ConnectAsync(new AgentEndpoint("127.0.0.1", port, this.key), default);
            Assert.Equal(new Version(7, 1, 2), connection.ServerVersion);

            var lines = new List<(bool, string)>();
            // The shell script writes one line to stdout and one to stderr, then blocks on read
            // until input arrives. It then echoes that input and exits with code 3, so one run
            // covers both output streams, input and the exit code.
            var command = new ExecuteProcessCommand { FileName = "/bin/sh", Arguments = "-c \"echo out; echo err >&2; read x; echo got $x; exit 3\"" };
            // ProcessData can run on another thread, so additions to lines are locked. ReadLine
            // turns each data block into a pair whose flag the assertions treat as true for
            // stderr.
            command.ProcessData = d => { lock (lines) lines.Add(ExecuteProcessCommand.ReadLine(d)); };
            // The command is started but not awaited, so input can be sent while it runs; the 500
            // ms delay gives the process time to reach its read.
            var run = connection.ExecuteCommandAsync(command);
            await Task.Delay(500);
            // Input is routed to the running process by the command's Id.
            await connection.SubmitDataAsync(command.Id!.Value, "hello\n"u8.ToArray());
            // The awaited result is the process exit code.
            Assert.Equal(3, await run);
            Assert.Contains((false, "out"), lines);
            Assert.Contains((true, "err"), lines);
            Assert.Contains((false, "got hello"), lines);

            var info = (AgentEnvironmentInfo)await connection.ExecuteCommandAsync(new GetAgentEnvironmentInfoCommand());
            Assert.Equal(System.Runtime.InteropServices.RuntimeInformation.OSDescription, info.OperatingSystem);

            // an error on the agent comes back as the same kind of exception
            var unavailable = await Assert.ThrowsAsync<AgentUnavailableException>(() => connection.ExecuteCommandAsync(new SetConnectionContextCommand { Product = AgentType.Otter }));
            Assert.Equal(AgentType.Otter, unavailable.AgentType);
            // A program that cannot be started fails on the agent, and the error arrives as
            // RemoteAgentException. Its remote type name is expected to contain Win32Exception.
            var remote = await Assert.ThrowsAsync<RemoteAgentException>(() => connection.ExecuteCommandAsync(new ExecuteProcessCommand { FileName = "/no/such/program" }));
            Assert.Contains("Win32Exception", remote.RemoteTypeName);
        }

        [Fact]
        public async Task JobRunsOnAgentWithItsSettingsAndLog()
        {
            var (listener, port) = await this.StartAgentAsync();
            using var _ = listener;
            using var connection = await PushAgentClientConnection.ConnectAsync(new AgentEndpoint("127.0.0.1", port, this.key), default);

            // The job's properties travel to the agent with the command, and its return value of 6
            // is the command's result.
            var job = new SumJob { Values = [1, 2, 3], Name = "three" };
            var logged = new List<string>();
            job.MessageLogged += (_, e) => logged.Add(e.Message);
            var command = new ExecuteJobCommand { Job = job };
            // Wiring ProcessData to command.OnData is what lets the agent-side log line reach the
            // local job's MessageLogged handler, as the last assertion checks.
            command.ProcessData = command.OnData;
            Assert.Equal(6, await connection.ExecuteCommandAsync(command));
            Assert.Equal(["summing three"], logged);
        }

        [Fact]
        public async Task FileOperationsWorkOnAgentFiles()
        {
            var (listener, port) = await this.StartAgentAsync();
            using var _ = listener;
            using var connection = await PushAgentClientConnection.ConnectAsync(new AgentEndpoint("127.0.0.1", port, this.key), default);
            // Local helper that sends one file operation; Data is only passed for writes.
            Task<object> Run(FileOperationCommand.FileOperation operation, string path, byte[] data = null) =>
                connection.ExecuteCommandAsync(new FileOperationCommand { Operation = operation, Path = path, Data = data });

            // The agent runs inside this process on the same machine, so paths under the test root
            // can also be checked directly, as with Directory.Exists below.
            var dir = Path.Combine(this.root, "files", "sub");
            await Run(FileOperationCommand.FileOperation.CreateDirectory, dir);
            await Run(FileOperationCommand.FileOperation.WriteFile, Path.Combine(dir, "a.txt"), [1, 2, 3]);
            Assert.True((bool)await Run(FileOperationCommand.FileOperation.FileExists, Path.Combine(dir, "a.txt")));
            Assert.Equal(new byte[] { 1, 2, 3 }, await Run(FileOperationCommand.FileOperation.ReadFileBytes, Path.Combine(dir, "a.txt")));
            // Listing the parent of sub returns exactly one entry, the sub directory. Listing sub
            // returns its single 3-byte file.
            var entries = (List<Privobex.IO.SlimFileSystemInfo>)await Run(FileOperationCommand.FileOperation.List, Path.GetDirectoryName(dir));
            Assert.IsType<Privobex.IO.SlimDirectoryInfo>(Assert.Single(entries));
            Assert.Equal(3, ((Privobex.IO.SlimFileInfo)Assert.Single((List<Privobex.IO.SlimFileSystemInfo>)await Run(FileOperationCommand.FileOperation.List, dir))).Size);

            // Deleting the directory removes its file too, so a later read fails on the agent and
            // comes back as RemoteAgentException.
            await Run(FileOperationCommand.FileOperation.DeleteDirectory, dir);
            Assert.False(Directory.Exists(dir));
            await Assert.ThrowsAsync<RemoteAgentException>(() => Run(FileOperationCommand.FileOperation.ReadFileBytes, Path.Combine(dir, "a.txt")));
        }

        [Fact]
        public async Task WrongKeyOrNoAgentFailsWithReason()
        {
            var (listener, port) = await this.StartAgentAsync();
            using var _ = listener;

            // A different random key and no key at all both fail during connect with
            // BadEncryptionKey.
            var wrongKey = await Assert.ThrowsAsync<AgentConnectionException>(() => PushAgentClientConnection.ConnectAsync(new AgentEndpoint("127.0.0.1", port, RandomNumberGenerator.GetBytes(32)), default));
            Assert.Equal(AgentConnectionError.BadEncryptionKey, wrongKey.Reason);
            var noKey = await Assert.ThrowsAsync<AgentConnectionException>(() => PushAgentClientConnection.ConnectAsync(new AgentEndpoint("127.0.0.1", port), default));
            Assert.Equal(AgentConnectionError.BadEncryptionKey, noKey.Reason);

            // A freshly probed port has no listener, so the connect fails with CouldNotConnect.
            var nothing = await Assert.ThrowsAsync<AgentConnectionException>(() => PushAgentClientConnection.ConnectAsync(new AgentEndpoint("127.0.0.1", FreePort()), default));
            Assert.Equal(AgentConnectionError.CouldNotConnect, nothing.Reason);
        }

        [Fact]
        public async Task MetaAgentUpdateInstallsPackageThatStatusReports()
        {
            var (listener, port) = await this.StartAgentAsync();
            using var _ = listener;
            // The package folder holds one agent file and a shared-file list naming Shared.dll,
            // which exists only in the base folder. The status check later shows Shared.dll
            // installed all the same.
            var packageDir = Directory.CreateDirectory(Path.Combine(this.root, "package")).FullName;
            var baseDir = Directory.CreateDirectory(Path.Combine(this.root, "base")).FullName;
            File.WriteAllText(Path.Combine(packageDir, "BuildMaster.Agent"), "agent");
            File.WriteAllText(Path.Combine(baseDir, "Shared.dll"), "shared");
            File.WriteAllText(Path.Combine(packageDir, AgentUpdatePackage.SharedFilesListName), "Shared.dll\n");
            // An extension file with a .upack name is passed separately from the package.
            var extension = Path.Combine(this.root, "Ext.upack");
            File.WriteAllText(extension, "extension");

            using var meta = new MetaAgentClient(new AgentEndpoint("127.0.0.1", port, this.key));
            await meta.ConnectAsync();
            Assert.Equal(new Version(7, 1, 2), meta.MetaServerVersion);
            using var package = AgentUpdatePackage.FromDeduplicatedDirectory(packageDir, baseDir, null);
            // The first update installs the package and adds the extension by path. The second
            // passes no additions and names Ext.upack for removal, after which the status lists no
            // extensions.
            await meta.UpdateAgentAsync(AgentType.Either, package, [extension], [], null);

            // Status is read over a separate push connection. It reports the package's content
            // digest and both installed files.
            using var connection = await PushAgentClientConnection.ConnectAsync(new AgentEndpoint("127.0.0.1", port, this.key), default);
            var status = (HostedAgentStatus)await connection.ExecuteCommandAsync(new GetHostedAgentStatusCommand { AgentType = AgentType.BuildMaster });
            Assert.Equal(package.ContentDigest, status.ContentDigest);
            Assert.Equal(["BuildMaster.Agent", "Shared.dll"], status.Assemblies);
            Assert.Equal("Ext.upack", Assert.Single(status.Extensions).Name);

            await meta.UpdateAgentAsync(AgentType.Either, package, [], ["Ext.upack"], null);
            status = (HostedAgentStatus)await connection.ExecuteCommandAsync(new GetHostedAgentStatusCommand { AgentType = AgentType.BuildMaster });
            Assert.Empty(status.Extensions);
        }

        [Fact]
        public async Task PullAgentDialsServerAndRunsSessionCommands()
        {
            // A self-signed certificate valid from yesterday to tomorrow is made for the server
            // side. Exporting it to PFX and loading it back gives a certificate with a usable
            // private key.
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var ephemeral = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            using var certificate = X509CertificateLoader.LoadPkcs12(ephemeral.Export(X509ContentType.Pfx), null);

            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            // The server side runs in the background. It accepts one TCP client, receives the pull
            // agent's handshake, accepts it, and starts processing messages without awaiting them.
            var accepted = Task.Run(async () =>
            {
                var connection = new PullAgentServerConnection(await server.AcceptTcpClientAsync(), () => certificate);
                await connection.ReceiveHandshakeAsync(default);
                await connection.AcceptAsync(default);
                _ = connection.ProcessMessagesAsync();
                return connection;
            });

            // The agent dials the server with unique id [1, 2, 3] and a four-argument callback
            // that always returns true; the server side then reads that id back.
            using var agent = await PullAgentClientConnection.ConnectAsync("127.0.0.1", port, [1, 2, 3], new FolderEnvironment(this.root), (_, _, _, _) => true, default);
            _ = agent.ProcessMessagesAsync(AgentCommandDispatcher.ProductDispatcher);
            using var serverSide = await accepted;
            server.Stop();
            Assert.Equal(new byte[] { 1, 2, 3 }, serverSide.UniqueId);

            // Channel 0 creates the session. FolderEnvironment numbers sessions from 1, and that
            // number then serves as the channel for the process command.
            int session = (int)await serverSide.GetChannel(0).ExecuteCommandAsync(new CreateSessionCommand { Product = AgentType.BuildMaster });
            Assert.Equal(1, session);
            var lines = new List<(bool, string)>();
            var command = new ExecuteProcessCommand { FileName = "/bin/echo", Arguments = "pulled" };
            command.ProcessData = d => { lock (lines) lines.Add(ExecuteProcessCommand.ReadLine(d)); };
            Assert.Equal(0, await serverSide.GetChannel(session).ExecuteCommandAsync(command));
            Assert.Equal((false, "pulled"), Assert.Single(lines));
        }
    }
}
