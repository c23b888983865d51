/*
 * Checks the service and the web application when they run as separate processes or roles.
 * InitializeAsync migrates a test database, writes a web URL with a free port into the shared
 * config and points the messenger at a pipe name unique to this test instance.
 * StartServiceOnlyAsync launches the built executable with run --mode=serviceonly and gathers its
 * stdout and stderr into one buffer. It then waits for the pipe's socket file, reads the
 * encryption key the service stored in the Configuration table and builds a client with it.
 * DisposeAsync kills the child's process tree if it is still running and waits for it before the
 * database is removed.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using BuildMaster.Core.Tests;
using BuildMaster.Tests.Agents;
using Privobex;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Messaging;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.ServiceMessaging;
using ProductUpdateServerStandIn;
using Xunit;

namespace BuildMaster.Tests.Service;

/// <summary>
/// Service and web application in separate processes: the program as built (beside the tests) runs
/// <c>run --mode=serviceonly</c> on the test's data folder, and a messenger client talks to it as the web-only process does.
/// </summary>
[Collection("Database")]
public sealed class SplitTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();
    /// <summary>
    /// A new GUID for each instance keeps pipe names from colliding between tests.
    /// </summary>
    private readonly string pipe = "bmtest-" + Guid.NewGuid().ToString("N");
    private Process service;
    /// <summary>
    /// The child's output callbacks fill this buffer on other threads, so both the writes and the
    /// Output getter lock on it.
    /// </summary>
    private readonly StringBuilder output = new();

    private string Output
    {
        get { lock (this.output) return this.output.ToString(); }
    }

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
        SharedConfig.UpdateConfigFile(f => f.WebServerUrls = [$"http://127.0.0.1:{AgentHosts.FreePort()}/"]);
        SharedConfig.Initialize(false);
        BuildMasterConfig.Service.MessengerEndpoint = "pipe://" + this.pipe;
    }

    public async Task DisposeAsync()
    {
        if (this.service is { HasExited: false })
        {
            // Kill(true) ends the whole process tree, and waiting for the exit makes sure the
            // child is gone before the database is disposed.
            this.service.Kill(true);
            await this.service.WaitForExitAsync();
        }
        this.service?.Dispose();
        await this.db.DisposeAsync();
    }

    /// <summary>Starts <c>BuildMaster run --mode=serviceonly</c>; returns a client once its endpoint listens, with the key the service made.</summary>
    private async Task<ServiceMessenger> StartServiceOnlyAsync()
    {
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "BuildMaster"), ["run", "--mode=serviceonly"]) { RedirectStandardOutput = true, RedirectStandardError = true };
        this.service = Process.Start(startInfo)!;
        // Lines from both streams go into one buffer in the order they arrive. e.Data is null at
        // the end of a stream, and that adds an empty line.
        this.service.OutputDataReceived += (_, e) => { lock (this.output) this.output.AppendLine(e.Data); };
        this.service.ErrorDataReceived += (_, e) => { lock (this.output) this.output.AppendLine(e.Data); };
        this.service.BeginOutputReadLine();
        this.service.BeginErrorReadLine();

        // a named pipe is a socket file in the temporary folder
        var socket = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + this.pipe);
        // Polls up to 600 times at 100 ms intervals, about a minute, until the socket file exists.
        for (int i = 0; i < 600 && !File.Exists(socket); i++)
            await Task.Delay(100);
        Assert.True(File.Exists(socket), "The service opened no messenger endpoint.");

        // the key is there as soon as the endpoint listens
        var key = (string)await this.db.ScalarAsync("SELECT \"Value_Text\" FROM \"Configuration\" WHERE \"Key_Name\" = 'Service.MessengerEncryptionKey'");
        Assert.False(string.IsNullOrEmpty(key));
        var client = ServiceMessenger.CreateClient("pipe://" + this.pipe, () => new EncryptionKey(Convert.FromBase64String(key)));
        client.Start();
        return client;
    }

    [Fact]
    public async Task ServiceOnlyAnswersForItsRunnersOverTheMessenger()
    {
        using var client = await this.StartServiceOnlyAsync();
        // The response is cast to a TaskRunnerStatus array, and both named runners must appear in
        // it.
        var statuses = (TaskRunnerStatus[])await client.SendMessageWithResponseAsync(new GetExecuterStatusMessage());
        Assert.Contains(statuses, s => s.TaskRunnerName == "Server Checker");
        Assert.Contains(statuses, s => s.TaskRunnerName == "Execution Dispatcher");
    }

    [Fact]
    public async Task ServiceOnlyReadsASettingSavedWhileItRuns()
    {
        // Starts an update server that reports a version one major above the running application,
        // on a port the OS chooses.
        await using var updates = ProductUpdateServer.Create(new Version(PrivobexLib.ApplicationVersion.Major + 1, 0, 5), "--urls", "http://127.0.0.1:0");
        await updates.StartAsync();
        // A free port where nothing listens. When this address shows up in the service output, the
        // first check has used this setting.
        var nothing = $"127.0.0.1:{AgentHosts.FreePort()}";
        BuildMasterConfig.ServiceUrls.ProductUpdates = $"http://{nothing}/api/updates";
        using var client = await this.StartServiceOnlyAsync();

        // a first check fails at an address where nothing answers
        client.SendMessage(new RunExecuterMessage { Name = "Update Checker" });
        for (int i = 0; i < 100 && !this.Output.Contains(nothing); i++)
            await Task.Delay(100);
        Assert.Contains(nothing, this.Output);

        // as the settings page saves it; the next check, asked for as the web application asks, reads it
        BuildMasterConfig.ServiceUrls.ProductUpdates = updates.Urls.First() + "/api/updates";
        client.SendMessage(new RunExecuterMessage { Name = "Update Checker" });
        // Waits up to about 10 seconds for any notification to appear, then requires exactly one.
        for (int i = 0; i < 100 && !DB.Notifications_GetNotifications(null, false).Any(); i++)
            await Task.Delay(100);
        Assert.Single(DB.Notifications_GetNotifications(null, false));
    }

    [Fact]
    public async Task WebOnlyReachesAgentServers()
    {
        // nothing registered before this run
        ((IDictionary)typeof(AgentConnectionFactory).GetField("factories", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
        using var supervisor = Process.Start("sleep", "60");
        // Main runs in this process in webonly mode and returns once the sleep supervisor is
        // killed in finally.
        var run = Task.Run(() => Program.Main(["run", "--mode=webonly", "--unsupervised", "--supervisorPid=" + supervisor.Id]));
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(SharedConfig.WebServerUrls[0].Url) };
            // Polls /health up to 300 times, about 30 seconds, and stops early if Main has already
            // ended. The delay sits in the loop's increment, so it runs only after a failed
            // attempt, because break skips it.
            for (int i = 0; i < 300 && !run.IsCompleted; i++, await Task.Delay(100))
            {
                try
                {
                    await http.GetAsync("/health");
                    break;
                }
                catch (HttpRequestException)
                {
                }
            }

            // connect: false builds a connection object without dialling, aimed at a free port
            // with no agent on it. Because the map was emptied first, a non-null result means the
            // web-only run registered a factory for TcpAgent.
            using var connection = await AgentConnectionFactory.CreateAsync(new TcpAgent { HostName = "127.0.0.1", Port = AgentHosts.FreePort(), InstanceId = "split" }, connect: false);
            Assert.NotNull(connection);
        }
        finally
        {
            supervisor.Kill();
            // Awaiting run surfaces any exception that Main threw.
            await run;
        }
    }
}
