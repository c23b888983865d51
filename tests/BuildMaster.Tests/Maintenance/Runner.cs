using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BuildMaster.Core.Tests;
using Privobex.BuildMaster;
using Privobex.BuildMaster.ClusterManagement;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Xunit;

namespace BuildMaster.Tests.Maintenance;

internal static class Runner
{
    /// <summary>One run of the runner's job, as its manager's loop makes it, without the loop's timer.</summary>
    public static Task RunOnceAsync(this TaskRunner runner) =>
        (Task)typeof(TaskRunner).GetMethod("RunAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(runner, [null, CancellationToken.None])!;

    /// <summary>Waits for the query to find the execution that a runner queues.</summary>
    public static async Task<int> WaitForExecutionIdAsync(this TestDatabase db, string sql)
    {
        object executionId = null;
        for (int i = 0; i < 100 && executionId == null; i++, await Task.Delay(100))
            executionId = await db.ScalarAsync(sql);
        return Assert.IsType<int>(executionId);
    }

    /// <summary>Waits for the execution to finish, its row as it then stands.</summary>
    public static async Task<Privobex.BuildMaster.Data.Tables.Executions_Extended> WaitForExecutionAsync(int executionId)
    {
        for (var until = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < until; await Task.Delay(100))
        {
            var execution = await DB.Executions_GetExecutionAsync(executionId);
            if (execution?.ExecutionRunState_Code == "C")
                return execution;
        }

        Assert.Fail($"Execution {executionId} did not finish.");
        return null;
    }
}

/// <summary>The runners started as the service starts them, with the messenger server that runs them on request.</summary>
internal sealed class Service : TaskRunnerManager
{
    private Service(TaskRunner[] runners) : base(runners)
    {
    }

    public static async Task<Service> StartAsync(string dataDirectory, params TaskRunner[] runners)
    {
        // as the service starts: the extensions folder (executions wait for the extensions to load), then the messenger
        var extensions = Path.Combine(dataDirectory, "Extensions");
        Directory.CreateDirectory(extensions);
        ExtensionsManager.SetEnvironmentConfiguration(extensions, Path.Combine(dataDirectory, "Cache"), null);

        // the dispatcher asks these two to run after each execution
        var service = new Service([.. runners, new ExecutionDispatcherRunner(), new EventListenerRunner(), new ScheduledPromotionRunner()]);
        await BuildMasterServiceMessengerServer.InitializeAndStartServiceMessengerAsync(service);
        service.Start();
        return service;
    }
}
