using System;
using System.Threading;
using System.Threading.Tasks;
using BuildMaster.Core.Tests;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Xunit;

namespace BuildMaster.Tests.Service;

/// <summary>The service's start-up: it cleans up the executions a stopped service left running, then its runners run until the host stops.</summary>
[Collection("Database")]
public sealed class BuildMasterServiceTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    public async Task InitializeAsync()
    {
        await this.db.InitializeAsync();
        await this.db.ApplyAllScriptsAsync();
    }

    public Task DisposeAsync() => this.db.DisposeAsync();

    [Fact]
    public async Task CleansUpLeftExecutionsThenRunsItsRunnersUntilStopped()
    {
        var leftRunning = await this.db.ScalarAsync("INSERT INTO \"Executions\" (\"ExecutionMode_Code\", \"ExecutionRunState_Code\", \"CreatedOn_Date\", \"Start_Date\") VALUES ('M', 'X', now(), now()) RETURNING \"Execution_Id\"");
        var builder = Host.CreateApplicationBuilder([]);
        builder.Services.AddHttpClient();
        builder.Services.AddHostedService<BuildMasterService>();
        using var host = builder.Build();

        await host.StartAsync();
        try
        {
            // the start-up clean-up marks the execution a stopped service left running as failed
            var query = $"SELECT \"ExecutionRunState_Code\" || coalesce(\"ExecutionStatus_Code\", '') FROM \"Executions\" WHERE \"Execution_Id\" = {leftRunning}";
            for (int i = 0; i < 100 && (string)await this.db.ScalarAsync(query) != "CE"; i++)
                await Task.Delay(100);
            Assert.Equal("CE", await this.db.ScalarAsync(query));

            // a run asked for through the core ends the heartbeat's start-up delay; it records this node
            API.RunExecuter("Service Heartbeat");
            for (int i = 0; i < 100 && (long)await this.db.ScalarAsync("SELECT count(*) FROM \"ClusterNodes\"") == 0; i++)
                await Task.Delay(100);
            Assert.Equal(1L, await this.db.ScalarAsync("SELECT count(*) FROM \"ClusterNodes\""));
        }
        finally
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await host.StopAsync(timeout.Token);
        }
    }
}
