/*
 * Polls the database on a configurable interval and dispatches work, cancelling executions flagged
 * for cancellation and starting pending ones as subtasks. Running executions are tracked in the
 * in-memory currentExecutions list, keyed by execution ID, so cancel requests and status queries
 * can reach them. Each started execution runs in ExecutePlanAsync, whose finally block disposes
 * it, marks it complete in the database unless its state is already "C", and then removes it from
 * the list. At service start, leftover executions are cleaned out before base initialization runs.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.ClusterManagement;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Windows.ServiceApplication.Executions;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication;

/// <summary>
/// Watches the database for pending Plan Executions and executes them.
/// </summary>
[DisplayName("Execution Dispatcher")]
[Description("Monitors the database for pending executions that are ready to run.")]
internal sealed class ExecutionDispatcherRunner : TaskRunnerWithSubtasks<int>
{
    /// <summary>
    /// Shared by polling, subtasks and status callers, so every read and write locks on it; an
    /// entry lives from just before its subtask starts until the end of ExecutePlanAsync.
    /// </summary>
    private readonly SortedList<int, ActiveExecution> currentExecutions = [];

    public override TimeSpan StartupDelay => TimeSpan.Zero;
    /// <summary>
    /// The throttle is a number of seconds, so a value of 5 gives a 00:00:05 interval.
    /// </summary>
    public override TimeSpan TimedInterval => new(0, 0, BuildMasterConfig.Service.PlanExecuterThrottle);
    public override bool ExecuteOnlyWhenPrimary => false;

    public static void Run()
    {
        BuildMasterServiceMessengerServer.RunTaskRunner("Execution Dispatcher", null);
    }

    /// <summary>
    /// Returns null for an ID this process isn't currently running; the lock covers only the
    /// lookup, and GetStatus runs outside it.
    /// </summary>
    public ActiveExecutionStatus? GetExecutionStatus(int executionId)
    {
        ActiveExecution? instance;
        lock (this.currentExecutions)
        {
            instance = this.currentExecutions.GetValueOrDefault(executionId);
        }

        return instance?.GetStatus();
    }

    protected override async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // In high availability mode, this node's service ID is passed to the startup cleanup; in
        // single-server mode null is passed.
        int? serviceId = BuildMasterConfig.Service.HighAvailabilityMode
            ? await ClusterNodeConfiguration.GetOrUpdateServiceId(updateHeartbeat: false)
            : null;

        // clean out any executions left in process
        await DB.Executions_ServiceStartCleanupAsync(serviceId);

        await base.InitializeAsync(cancellationToken);
    }

    protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
    {
        // 1. cancel any executions requested
        // 2. start ready executions

        var executions = await this.GetExecutionsToExecuteOrCancelAsync();
        if (executions.Count == 0)
            return;

        // Rows with a cancel date and state "X" are cancelled, rows without a cancel date and
        // state "P" are started, and any other row returned is ignored.
        var toCancel = executions.Where(e => e.CanceledOn_Date != null && e.ExecutionRunState_Code == "X").ToList();
        var toStart = executions.Where(e => e.CanceledOn_Date == null && e.ExecutionRunState_Code == "P").ToList();

        foreach (var e in toCancel)
        {
            ActiveExecution? existingInstance;
            lock (this.currentExecutions)
            {
                existingInstance = this.currentExecutions.GetValueOrDefault(e.Execution_Id);
            }

            try
            {
                // Only executions held in this process can be cancelled here; an untracked ID
                // gives null and nothing happens, and a failure is logged so the remaining
                // cancellations still run.
                existingInstance?.Cancel();
            }
            catch (Exception ex)
            {
                this.LogError($"Could not cancel execution {e.Execution_Id}: {ex.Message}", ex.ToString());
            }
        }

        await ExtensionsManager.WaitForInitializationAsync();

        // In shutdown preparation mode, pending executions are only counted and logged and are
        // left for a later poll.
        if (BuildMasterConfig.Service.ShutdownPreparationEnabled)
        {
            int count = toStart.Count;
            if (count > 0)
                this.LogWarning($"Shutdown Preparation mode is currently enabled; {count} executions are pending restart.");
        }
        else
        {
            foreach (var exec in toStart)
            {
                lock (this.currentExecutions)
                {
                    // A row can come back on a later poll while it is still running, so an ID
                    // already tracked is skipped rather than started twice.
                    if (this.currentExecutions.ContainsKey(exec.Execution_Id))
                        continue;
                }

                await DB.Executions_BeginExecutionAsync(exec.Execution_Id);

                ActiveExecution instance;
                try
                {
                    instance = await ActiveExecution.CreateAsync(exec);
                }
                catch (Exception ex)
                {
                    this.LogError($"Could not initiate execution #{exec.Execution_Id}", ex.ToString());
                    // The execution was already marked as begun, so a failed creation is completed
                    // with "E" instead of being left in that state.
                    await DB.Executions_CompleteExecutionAsync(exec.Execution_Id, "E");
                    continue;
                }

                lock (this.currentExecutions)
                {
                    // Added before the subtask starts, so cancellation and status lookups can find
                    // it and ExecutePlanAsync's finally block has an entry to remove.
                    this.currentExecutions.Add(exec.Execution_Id, instance);
                }

                this.StartSubtask(
                    exec.Execution_Id,
                    c => this.ExecutePlanAsync(exec.Execution_Id, instance, c),
                    instance.Description,
                    null
                );
            }
        }
    }

    private async Task<IList<Executions_Extended>> GetExecutionsToExecuteOrCancelAsync()
    {
        if (!BuildMasterConfig.Service.HighAvailabilityMode)
            return await DB.Executions_GetExecutionsToExecuteOrCancelAsync(null);

        var connectionId = await ClusterNodeConfiguration.GetOrUpdateServiceId(updateHeartbeat: false);

        // Without a service ID the result is an empty list, so RunAsync returns without cancelling
        // or starting anything.
        return connectionId == null
            ? new List<Executions_Extended>()
            : await DB.Executions_GetExecutionsToExecuteOrCancelAsync(connectionId);
    }
    private async Task ExecutePlanAsync(int id, ActiveExecution exec, TaskRunnerWithSubtasks<int>.SubtaskContext context)
    {
        try
        {
            // Forwards the execution's log messages into this subtask's log.
            exec.MessageLogged += (s, e) => context.Log(e.Level, e.Message, e.Details);
            await exec.ExecuteAsync();

            // The other runners are triggered only after a run that completes without an
            // exception.
            EventListenerRunner.Run();
            ScheduledPromotionRunner.Run();
        }
        catch (Exception ex)
        {
            context.LogError("Unhandled exception: " + ex.Message, ex);
            await DB.Executions_CompleteExecutionAsync(id, "E");
        }
        finally
        {
            // if Windows shuts the service or OS down, it'll kill anything it thinks can't close in 5 seconds
            // making it since the subprocess's responsibility to stop running might make it hang around for
            // awhile, but it's better to do this than leave the execution /in/ the running state
            try
            {
                exec.Dispose();
            }
            catch
            {
            }

            using (var db = new DB.Context())
            {
                // use transaction so that if anything fails it doesn't leave us in a partial state
                db.BeginTransaction();

                // The read and the completion share one transaction, and completion with a null
                // code is skipped only when the state is already "C".
                var execution = await db.Executions_GetExecutionAsync(id);
                if (execution?.ExecutionRunState_Code != "C")
                    await db.Executions_CompleteExecutionAsync(id, null);

                db.CommitTransaction();
            }

            lock (this.currentExecutions)
            {
                // Removal comes last, so status stays available until the database has been
                // updated.
                this.currentExecutions.Remove(id);
            }
        }
    }
}
