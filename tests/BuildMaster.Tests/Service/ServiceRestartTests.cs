/*
 * Starts the built BuildMaster executable as a separate service-only process, with a sleep process
 * as its supervisor, and checks that a RestartServiceMessage sent over the TCP messenger makes
 * that process exit. Before the child starts, the messenger endpoint and a random 32-byte base64
 * encryption key are written to BuildMasterConfig, and the client later uses that same endpoint
 * and MessengerConfig.GetKey. The test first retries a status request until the service answers,
 * then sends the restart request and waits for the process to end. Both processes are killed in
 * finally if they are still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BuildMaster.Core.Tests;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Messaging;
using Privobex.ServiceMessaging;
using Xunit;

namespace BuildMaster.Tests.Service;

/// <summary>A service in its own process (the split) restarts when the web application asks it to, as it does after extensions change.</summary>
[Collection("Database")]
public sealed class ServiceRestartTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public async Task AServiceInItsOwnProcessRestartsWhenAsked()
    {
        // Binding to port 0 lets the OS choose a free loopback port. The listener is stopped
        // straight away so that the service can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var endpoint = "tcp://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BuildMasterConfig.Service.MessengerEndpoint = endpoint;
        BuildMasterConfig.Service.MessengerEncryptionKey = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        using var supervisor = Process.Start("sleep", "120");
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "BuildMaster"), ["run", "--mode=serviceonly", "--unsupervised", "--supervisorPid=" + supervisor.Id]) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var service = Process.Start(start)!;
        try
        {
            using var client = ServiceMessenger.CreateClient(endpoint, MessengerConfig.GetKey);
            client.Start();
            // once the service answers, it is asked to restart: it ends, for its supervisor to start it again
            for (int i = 0; ; i++)
            {
                try
                {
                    using var answer = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await client.SendMessageWithResponseAsync(new GetExecuterStatusMessage(), answer.Token);
                    break;
                }
                catch (Exception) when (i < 60 && !service.HasExited)
                {
                    await Task.Delay(500);
                }
            }
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // The restart request must be answered within 5 seconds and the process must exit
            // within 30. WaitForExitAsync throws when its token is cancelled, which fails the
            // test.
            await client.SendMessageWithResponseAsync(new RestartServiceMessage(), timeout.Token);

            using var exit = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await service.WaitForExitAsync(exit.Token);
        }
        finally
        {
            // Cleanup kills the service only if it is still running, but always kills the
            // supervisor.
            if (!service.HasExited)
                service.Kill();
            supervisor.Kill();
        }
    }
}
