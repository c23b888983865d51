/*
 * Integration tests that start real agent processes on the loopback address (through AgentHosts,
 * plus a local sshd), store server records whose serialized agent settings point at them, and then
 * drive either the server checker or the agent services through those records. InitializeAsync
 * gives each test a fresh database with all scripts applied. It installs the Capture messenger so
 * logged messages and exceptions can be asserted, and it registers one connection factory per
 * agent type. Tests keep the processes they start in standIn and sshd, so DisposeAsync can stop
 * them even when an assertion fails. WaitForScanAsync polls the server rows until each one has a
 * final status dated after a given time.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using BuildMaster.Core.Tests;
using Privobex.Agents;
using Privobex.BuildMaster;
using Privobex.BuildMaster.ClusterManagement;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.PowerShell;
using Privobex.BuildMaster.Extensibility.Agents.Ssh;
using Privobex.BuildMaster.Extensibility.Agents.Tcp;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.BuildMaster.Windows.ServiceApplication.Agents;
using Privobex.Diagnostics;
using Privobex.Extensions.Credentials;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.Tests.Agents;

/// <summary>The server checker and the agents it reaches: the stand-in remote agent (push and pull) and sshd on 127.0.0.1.</summary>
[Collection("Database")]
public sealed class ServerCheckerRunnerTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own database.
    /// </summary>
    private readonly TestDatabase db = new();
    /// <summary>
    /// Holds the agent roots, the sshd files and the SSH agent temp path; DisposeAsync deletes it
    /// recursively.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("bm-agents-").FullName;
    /// <summary>
    /// Passed to the push agent process with --key and stored on the TcpAgent records that should
    /// connect; a second random key is what produces the BadEncryptionKey failure.
    /// </summary>
    private readonly byte[] key = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// Left null by tests that start no such process, and passed to AgentHosts.Stop in DisposeAsync
    /// either way.
    /// </summary>
    private Process standIn;
    private Process sshd;

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
        // Capture's queue is static and shared by every test in the process, so assertions look
        // for a matching entry rather than an exact list.
        Logger.TryAddMessenger<Capture>();

        // as the program registers them at start-up
        AgentConnectionFactory.Register<TcpAgent>(PrivobexAgentConnection.CreateAsync);
        // Pull agents use the same connection factory as push agents.
        AgentConnectionFactory.Register<PullTcpAgent>(PrivobexAgentConnection.CreateAsync);
        AgentConnectionFactory.Register<SshAgent>(SshAgentConnection.CreateAsync);
        AgentConnectionFactory.Register<PowerShellAgent>(PowerShellAgentConnection.CreateAsync);
    }

    public async Task DisposeAsync()
    {
        // The processes are stopped before the folder is deleted, because their roots and the sshd
        // files live inside it.
        AgentHosts.Stop(this.standIn);
        AgentHosts.Stop(this.sshd);
        await this.db.DisposeAsync();
        Directory.Delete(this.folder, true);
    }

    /// <summary>
    /// Persists the agent as persisted-object XML under the given name and returns the resulting
    /// Server_Id.
    /// </summary>
    private int CreateServer(string name, BuildMasterAgent agent) => DB.Servers_CreateOrUpdateServer(name, Persistence.SerializeToPersistedObjectXml(agent)).Value;

    /// <summary>
    /// Starts the agent process on a free port with the test's key and a root under folder, keeps
    /// it in standIn for cleanup, and returns the port that TcpAgent records must use.
    /// </summary>
    private async Task<int> StartPushAgentAsync()
    {
        int port = AgentHosts.FreePort();
        this.standIn = await AgentHosts.StartStandInAsync("Listening on", "--port", port.ToString(), "--key", AgentEndpoint.FormatEncryptionKey(this.key), "--root", Path.Combine(this.folder, "agent"));
        return port;
    }

    /// <summary>Waits until every server has a status from a scan that ended after <paramref name="since"/>.</summary>
    private static async Task<Servers[]> WaitForScanAsync(DateTime since, params int[] serverIds)
    {
        // 240 tries with a 500 ms delay between them give about two minutes before the
        // TimeoutException.
        for (int i = 0; i < 240; i++)
        {
            // Rows are put in the order of serverIds, so callers can index the result by the order
            // they passed the ids; for example, ids (5, 3) return [row 5, row 3].
            var servers = (await DB.Servers_GetServersAsync()).Where(s => serverIds.Contains(s.Server_Id)).OrderBy(s => Array.IndexOf(serverIds, s.Server_Id)).ToArray();
            // A row counts only when its status is READY or ERROR and is dated at or after since,
            // so a status left from before the checker started does not satisfy the wait.
            if (servers.All(s => s.ServerStatus_Code is "READY" or "ERROR" && s.ServerStatus_Date >= since))
                return servers;
            await Task.Delay(500);
        }

        throw new TimeoutException("The servers were not scanned.");
    }

    [Fact]
    public async Task CheckerMarksPushAndSshAgentsOnlineAndOthersFailingWithReason()
    {
        int port = await this.StartPushAgentAsync();
        // StartSshdAsync returns the sshd process, its port and a private key that sshd accepts
        // for the current user; that key becomes the credential "ssh-key", which the SshAgent
        // records reference by CredentialName.
        var (sshd, sshPort, privateKey) = await AgentHosts.StartSshdAsync(Directory.CreateDirectory(Path.Combine(this.folder, "sshd")).FullName);
        this.sshd = sshd;
        DB.Credentials_CreateOrUpdateCredential("ssh-key", null, null, "PrivateKey", Persistence.SerializeToPersistedObjectXml(new PrivateKeyCredentials { UserName = Environment.UserName, PrivateKey = Secure(privateKey) }));

        int push = this.CreateServer("push", new TcpAgent { HostName = "127.0.0.1", Port = port, EncryptionKey = this.key });
        // Same host and port as "push" but a freshly generated key, so the connection reaches the
        // agent and then fails with BadEncryptionKey.
        int wrongKey = this.CreateServer("wrong-key", new TcpAgent { HostName = "127.0.0.1", Port = port, EncryptionKey = RandomNumberGenerator.GetBytes(32) });
        // A free port with nothing listening on it, which is expected to fail with
        // CouldNotConnect.
        int silent = this.CreateServer("silent", new TcpAgent { HostName = "127.0.0.1", Port = AgentHosts.FreePort() });
        var sshTemp = Path.Combine(this.folder, "ssh-agent");
        int ssh = this.CreateServer("ssh", new SshAgent { AgentHostName = "127.0.0.1", Port = sshPort, AgentTempPath = sshTemp, CredentialName = "ssh-key" });
        // sshd's own host key is no key that it lets log in
        DB.Credentials_CreateOrUpdateCredential("ssh-wrong-key", null, null, "PrivateKey", Persistence.SerializeToPersistedObjectXml(new PrivateKeyCredentials { UserName = Environment.UserName, PrivateKey = Secure(File.ReadAllText(Path.Combine(this.folder, "sshd", "host_key"))) }));
        int sshWrongKey = this.CreateServer("ssh-wrong-key", new SshAgent { AgentHostName = "127.0.0.1", Port = sshPort, AgentTempPath = sshTemp, CredentialName = "ssh-wrong-key" });
        // WSMan remoting, which this machine lacks
        int powerShell = this.CreateServer("powershell", new PowerShellAgent { ServerName = "127.0.0.1", TimeoutMinutes = 1 });

        // Set one second before now, so a status dated at the very start of the scan is still
        // accepted.
        var since = DateTime.UtcNow.AddSeconds(-1);
        // The manager holds only the ServerCheckerRunner; Start lets it scan on its own, and the
        // using disposes it when the test ends.
        using var manager = new Manager(new ServerCheckerRunner());
        manager.Start();
        var servers = await WaitForScanAsync(since, push, wrongKey, silent, ssh, sshWrongKey, powerShell);

        // The positions follow the ids passed above: push, wrong-key, silent, ssh, ssh-wrong-key,
        // powershell.
        Assert.Equal(["READY", "ERROR", "ERROR", "READY", "ERROR", "ERROR"], servers.Select(s => s.ServerStatus_Code));
        // The push agent runs on this machine, so the operating system it reports equals this
        // process's RuntimeInformation.OSDescription.
        Assert.Equal(RuntimeInformation.OSDescription, OperatingSystemOf(servers[0]));
        // The version is compared to three parts (major.minor.build) of the assembly that contains
        // AgentType.
        Assert.Equal(typeof(AgentType).Assembly.GetName().Version!.ToString(3), servers[0].Agent_Version);
        // the stand-in was brought up to date with the server's Linux agent package
        Assert.Single(Directory.GetFiles(Path.Combine(this.folder, "agent", "BuildMaster"), "BuildMaster.Agent", SearchOption.AllDirectories));
        // The SSH agent's operating system must start with the PRETTY_NAME value from
        // /etc/os-release, taken from after the '=' with its surrounding quotes trimmed.
        Assert.StartsWith(File.ReadAllLines("/etc/os-release").First(l => l.StartsWith("PRETTY_NAME=")).Split('=')[1].Trim('"'), OperatingSystemOf(servers[3]));
        // The scan over SSH uploads the agent into AgentTempPath, where its executable appears
        // under Agent.
        Assert.True(File.Exists(Path.Combine(sshTemp, "Agent", "BuildMaster.Agent")));

        // These checks tie each ERROR status above to its own logged reason: wrong key, nothing
        // listening, rejected SSH login and missing remoting.
        Assert.Contains(Capture.Messages, m => m.Exception is AgentConnectionException { Reason: AgentConnectionError.BadEncryptionKey });
        Assert.Contains(Capture.Messages, m => m.Exception is AgentConnectionException { Reason: AgentConnectionError.CouldNotConnect });
        Assert.Contains(Capture.Messages, m => m.Exception is Renci.SshNet.Common.SshAuthenticationException);
        Assert.Contains(Capture.Messages, m => m.Message?.StartsWith("Error scanning PowerShell agent") == true);
    }

    [Fact]
    public async Task PullListenerAcceptsStandInDiallingInAndRefusesUnknownOne()
    {
        using var rsa = RSA.Create(2048);
        // The certificate is valid from a day ago until a day ahead, so it is valid when the test
        // runs.
        using var ephemeral = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Re-imported from PFX with PersistKeySet, so the copy added to the store carries a
        // persisted private key rather than the ephemeral one from CreateSelfSigned.
        using var certificate = X509CertificateLoader.LoadPkcs12(ephemeral.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet);
        using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
        }

        int port = AgentHosts.FreePort();
        // These are global configuration values; the listener is enabled on a free port and tied
        // to the certificate by its thumbprint before the manager starts.
        BuildMasterConfig.Agents.ListenerEnabled = true;
        BuildMasterConfig.Agents.ListenerPort = port;
        BuildMasterConfig.Agents.ListenerCertificateThumbprint = certificate.Thumbprint;
        // The same 16 bytes go into the PullTcpAgent record and, as hex, into the process's --id
        // argument, which is how the dialling agent is matched to the server.
        var uniqueId = RandomNumberGenerator.GetBytes(16);
        int pull = this.CreateServer("pull", new PullTcpAgent { UniqueId = uniqueId });

        using var manager = new Manager(new ServerCheckerRunner());
        manager.Start();
        this.standIn = await AgentHosts.StartStandInAsync("Connected to", "--pull", "127.0.0.1:" + port, "--id", Convert.ToHexString(uniqueId), "--root", Path.Combine(this.folder, "pull-agent"));
        // A second process dials in with an id that no server record has; it is a local variable,
        // so the finally block stops it.
        var unknown = await AgentHosts.StartStandInAsync(null, "--pull", "127.0.0.1:" + port, "--id", "0102030405", "--root", Path.Combine(this.folder, "unknown"));

        var since = DateTime.UtcNow;
        // Runs the "Server Checker" immediately instead of waiting for its schedule.
        await manager.RunOnceAsync("Server Checker", null);
        var server = (await WaitForScanAsync(since, pull)).Single();
        Assert.Equal("READY", server.ServerStatus_Code);
        Assert.Equal(RuntimeInformation.OSDescription, OperatingSystemOf(server));
        Assert.Equal(typeof(AgentType).Assembly.GetName().Version!.ToString(3), server.Agent_Version);
        try
        {
            // Polls up to 60 times at 500 ms (30 s) for an AgentConnections row with status code
            // R, and stops early once one exists; the cast expects count(*) to come back as a
            // long.
            for (int i = 0; i < 60 && (long)await this.db.ScalarAsync("SELECT count(*) FROM \"AgentConnections\" WHERE \"ConnectionStatus_Code\" = 'R'") == 0; i++)
                await Task.Delay(500);
            Assert.Contains(Capture.Messages, m => m.Message?.Contains("Connection refused from unknown Privobex Agent.") == true);
        }
        finally
        {
            AgentHosts.Stop(unknown);
            // Disposes the shared listener instance that the configuration above enabled.
            PrivobexAgentListener.Instance.Dispose();
            // Removes the test certificate from the user store even when an assertion failed.
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(certificate);
        }
    }

    [Fact]
    public async Task CommandRunsOnStandInThroughAgentServices()
    {
        int port = await this.StartPushAgentAsync();
        int serverId = this.CreateServer("push", new TcpAgent { HostName = "127.0.0.1", Port = port, EncryptionKey = this.key });

        // Builds the agent from the stored server record; its services connect to the process
        // started above.
        using var agent = BuildMasterAgent.Create(serverId);
        var processes = agent.GetService<IRemoteProcessExecuter>();
        // The shell prints one line and exits with 4, so both the exit code and the output can be
        // checked; $(hostname) runs on the same machine, so it equals Environment.MachineName.
        using var process = processes.CreateProcess(new RemoteProcessStartInfo { FileName = "/bin/sh", Arguments = "-c \"echo ran on $(hostname); exit 4\"" });
        var output = new ConcurrentQueue<string>();
        // The handler is attached before StartAsync, so no line is missed; the ConcurrentQueue
        // accepts lines raised from other threads.
        process.OutputDataReceived += (_, e) => output.Enqueue(e.Data);
        await process.StartAsync();
        await process.WaitAsync();
        Assert.Equal(4, process.ExitCode);
        Assert.Equal(["ran on " + Environment.MachineName], output);
        // The agent runs on the same machine as the same user, so HOME read through it matches
        // this process's HOME.
        Assert.Equal(Environment.GetEnvironmentVariable("HOME"), await processes.GetEnvironmentVariableValueAsync("HOME"));

        var files = agent.GetService<ILinuxFileOperationsExecuter>();
        var dir = Path.Combine(this.folder, "remote");
        await files.CreateDirectoryAsync(dir);
        // Writes the two bytes 7 and 8, then expects them back unchanged and expects the directory
        // listing to hold only a.txt.
        await files.WriteFileAsync(Path.Combine(dir, "a.txt"), new MemoryStream([7, 8]));
        Assert.Equal(new byte[] { 7, 8 }, await files.ReadFileBytesAsync(Path.Combine(dir, "a.txt")));
        Assert.Equal("a.txt", Assert.Single(await files.GetFileSystemInfosAsync(dir)).Name);
    }

    [Fact]
    public async Task MethodRunsInAgentUploadedOverSsh()
    {
        var (sshd, sshPort, privateKey) = await AgentHosts.StartSshdAsync(Directory.CreateDirectory(Path.Combine(this.folder, "sshd")).FullName);
        this.sshd = sshd;
        DB.Credentials_CreateOrUpdateCredential("ssh-key", null, null, "PrivateKey", Persistence.SerializeToPersistedObjectXml(new PrivateKeyCredentials { UserName = Environment.UserName, PrivateKey = Secure(privateKey) }));
        int serverId = this.CreateServer("ssh", new SshAgent { AgentHostName = "127.0.0.1", Port = sshPort, AgentTempPath = Path.Combine(this.folder, "ssh-agent"), CredentialName = "ssh-key" });

        using var agent = BuildMasterAgent.Create(serverId);
        var methods = agent.GetService<IRemoteMethodExecuter>();
        // Runs Environment.GetEnvironmentVariable("HOME") inside the agent uploaded over SSH and
        // compares the result with the local value.
        Assert.Equal(Environment.GetEnvironmentVariable("HOME"), await RemoteMethodExecuter.InvokeFuncAsync(methods, Environment.GetEnvironmentVariable, "HOME"));
        var jobs = agent.GetService<IRemoteJobExecuter>();
        var logged = new ConcurrentQueue<string>();
        // LogTo collects the job's log text, and at least one entry must report a deletion.
        await jobs.CleanTempDirectoryAsync(new LogTo(logged), 30, default);
        Assert.Contains(logged, m => m.StartsWith("Deleted "));
    }

    [Fact]
    public async Task FileBrowsersDriveNamesComeFromPushAndSshAgents()
    {
        int port = await this.StartPushAgentAsync();
        var (sshd, sshPort, privateKey) = await AgentHosts.StartSshdAsync(Directory.CreateDirectory(Path.Combine(this.folder, "sshd")).FullName);
        this.sshd = sshd;
        DB.Credentials_CreateOrUpdateCredential("ssh-key", null, null, "PrivateKey", Persistence.SerializeToPersistedObjectXml(new PrivateKeyCredentials { UserName = Environment.UserName, PrivateKey = Secure(privateKey) }));
        int push = this.CreateServer("push", new TcpAgent { HostName = "127.0.0.1", Port = port, EncryptionKey = this.key });
        int ssh = this.CreateServer("ssh", new SshAgent { AgentHostName = "127.0.0.1", Port = sshPort, AgentTempPath = Path.Combine(this.folder, "ssh-agent"), CredentialName = "ssh-key" });

        foreach (var serverId in new[] { push, ssh })
        {
            using var agent = BuildMasterAgent.Create(serverId);
            // The same call goes through the push agent and then the SSH agent; each must list "/"
            // among its drive names, and each agent is disposed before the next one is created.
            Assert.Contains("/", await RemoteMethodExecuter.InvokeFuncAsync(agent.GetService<IRemoteMethodExecuter>(), Privobex.BuildMaster.Files.SystemEntryInfo.GetDriveNames));
        }
    }

    /// <summary>
    /// Log sink that keeps only each message's text.
    /// </summary>
    private sealed class LogTo(ConcurrentQueue<string> messages) : ILogSink
    {
        public void Log(IMessage message) => messages.Enqueue(message.Message);
    }

    /// <summary>
    /// Reads the ServerInformation XML that a scan stores on the server row and returns its
    /// OperatingSystem.
    /// </summary>
    private static string OperatingSystemOf(Servers server) => Persistence.DeserializeFromPersistedObjectXml<ServerInformation>(server.ServerInformation_Xml).OperatingSystem;

    /// <summary>
    /// Copies each character into a SecureString, the form PrivateKeyCredentials takes the key in.
    /// </summary>
    private static SecureString Secure(string text)
    {
        var secure = new SecureString();
        foreach (var c in text)
            secure.AppendChar(c);
        return secure;
    }

    /// <summary>
    /// Lets the tests build a TaskRunnerManager from just the runners they pass.
    /// </summary>
    private sealed class Manager(params TaskRunner[] runners) : TaskRunnerManager(runners);

    /// <summary>
    /// Registered through Logger.TryAddMessenger&lt;Capture&gt;(); every instance adds to the one
    /// static queue, so all messages end up in Messages.
    /// </summary>
    public sealed class Capture : IMessenger
    {
        public static readonly ConcurrentQueue<IMessage> Messages = new();
        public void Initialize() { }
        public void Message(IMessage message) => Messages.Enqueue(message);
        public void Terminate() { }
    }
}
