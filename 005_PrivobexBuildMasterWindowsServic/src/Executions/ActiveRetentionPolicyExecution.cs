/*
 * Runs one retention policy purge for an execution record. A static semaphore ensures that only
 * one policy purges at a time, across all instances of this class. The constructor builds the
 * policy object from the database row and copies the simulation flag. GetStatus shows a waiting
 * message until the semaphore is acquired. During the purge, policy messages go to a child log
 * scope and failures are logged. The execution is completed in the database in every case,
 * including cancellation while waiting.
 */
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.RetentionPolicies;
using Privobex.BuildMaster.Windows.ServiceApplication.Retention;
using Privobex.Diagnostics;

#nullable enable

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    internal sealed class ActiveRetentionPolicyExecution : ActiveExecution
    {
        // only allow 1 policy execution at a time
        private static readonly SemaphoreSlim semaphore = new(1, 1);
        private readonly RetentionPolicyBase policy;
        private readonly int executionId;
        private readonly CancellationTokenSource cts = new();
        private volatile bool running;

        public ActiveRetentionPolicyExecution(RetentionPolicyExecutions_Extended retentionPolicyExecution, RetentionPolicies_Extended dbPolicy)
        {
            this.policy = RetentionPolicyBase.CreateRetentionPolicy(dbPolicy);
            // Simulation_Indicator must be set; Value throws on null.
            this.policy.Simulation = retentionPolicyExecution.Simulation_Indicator!.Value;
            this.executionId = retentionPolicyExecution.Execution_Id;
            this.Description = dbPolicy.GetFriendlyName();
        }

        public override string Description { get; }

        public override void Cancel() => cts.Cancel();

        public override ActiveExecutionStatus GetStatus()
        {
            // While running is false the status carries the waiting text; once the semaphore is
            // acquired the message becomes null.
            return new ActiveExecutionStatus(new OperationStatus(!this.running ? "Waiting for another retention policy to finish running..." : null), null);
        }
        public override async Task ExecuteAsync()
        {
            try
            {
                // Cancelling while waiting throws OperationCanceledException before the inner try,
                // so nothing is released, but the outer finally still completes the execution.
                await semaphore.WaitAsync(this.cts.Token);
                this.running = true;
                try
                {
                    using var logger = ScopedExecutionLog.Create(this.executionId);
                    using var policyLog = logger.CreateChildScope(this.policy.Policy.GetFriendlyName());
                    // Routes every message the policy raises into the policy's child scope for the
                    // rest of the purge.
                    this.policy.MessageLogged += (s, e) => policyLog.Log(e);
                    try
                    {
                        if (this.policy.Simulation)
                            policyLog.LogInformation("This is a simulated purge; no data will be deleted.");
                        await this.policy.PurgeAsync(this.cts.Token);
                    }
                    catch (Exception ex)
                    {
                        policyLog.LogError("Unhandled exception: " + ex.ToString());
                    }
                    finally
                    {
                        await logger.CompleteAllAsync();
                    }
                }
                finally
                {
                    // The semaphore is freed only after the log has been completed, so the next
                    // policy starts afterwards.
                    semaphore.Release();
                }
            }
            finally
            {
                await DB.Executions_CompleteExecutionAsync(this.executionId, null);
            }
        }
    }
}
