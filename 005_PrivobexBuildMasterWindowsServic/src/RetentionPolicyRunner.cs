/*
 * Runs enabled retention policies one at a time, each as a subtask keyed by its policy id. Every
 * timed run skips work while shutdown preparation is enabled, and otherwise loads non-manual
 * policies and passes them to EnqueuePolicies. The queue and the anyRunning flag are read and
 * changed only under a lock on the queue. A policy starts at once when nothing is running and
 * otherwise waits in the queue. Each finished policy's finally block starts the next queued one or
 * clears the flag, and policies already running or queued are not added again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.RetentionPolicies;
using Privobex.BuildMaster.Windows.ServiceApplication.Retention;
using Privobex.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [DisplayName("Retention Policy Dispatcher")]
    [Description("Runs retention policies.")]
    internal sealed class RetentionPolicyRunner : TaskRunnerWithSubtasks<int>
    {
        /// <summary>
        /// Fires every 317 minutes (5 h + 17 min).
        /// </summary>
        public override TimeSpan TimedInterval => TimeSpan.FromHours(5) + TimeSpan.FromMinutes(17);
        public override TimeSpan StartupDelay => TimeSpan.FromMinutes(1);
        /// <summary>
        /// Holds policies waiting for the current subtask to finish; it is also the lock object
        /// guarding itself and anyRunning.
        /// </summary>
        private readonly Queue<RetentionPolicies_Extended> queuedPolicies = new();
        /// <summary>
        /// True from the moment a subtask is started until its finally block finds the queue empty.
        /// </summary>
        private bool anyRunning;

        protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
        {
            if (BuildMasterConfig.Service.ShutdownPreparationEnabled)
            {
                LogSink.LogInformation(this, "Skipping task because Shutdown Preparation mode is currently enabled.");
                return;
            }

            var policies = await DB.RetentionPolicies_GetRetentionPoliciesAsync(manualOnly: false);

            // An empty list still goes to EnqueuePolicies, whose loop then does nothing.
            if (policies.Count == 0)
                LogSink.LogDebug(this, "No retention policies to run.");

            this.EnqueuePolicies(policies);
        }

        /// <summary>
        /// Holding the lock across the whole loop keeps the check of anyRunning and the
        /// start-or-queue choice atomic with the hand-off in ExecutePolicyAsync. Example: policies
        /// A, B, C arrive with nothing running; A starts and sets anyRunning, then B and C are
        /// queued in that order.
        /// </summary>
        private void EnqueuePolicies(IEnumerable<RetentionPolicies_Extended> policies)
        {
            lock (this.queuedPolicies)
            {
                foreach (var policy in policies)
                {
                    //Check that the subtask with Id of RetentionPolicy_Id is NOT already running
                    if (this.IsSubtaskRunning(policy.RetentionPolicy_Id)) continue;
                    //Check the queue for duplicates
                    bool alreadyQueued = false;
                    foreach (var queuedPolicy in this.queuedPolicies)
                    {
                        // Like the running check above, a match here skips only this policy, so
                        // later policies in the list are still queued in this pass.
                        if (queuedPolicy.RetentionPolicy_Id == policy.RetentionPolicy_Id) { alreadyQueued = true; break; }
                    }
                    if (alreadyQueued) continue;
                    //Start a new subtask if one is not running, else queue if there is one running
                    if (this.anyRunning)
                    {
                        this.queuedPolicies.Enqueue(policy);
                    }
                    else
                    {
                        //Start a new subtask
                        this.anyRunning = true;
                        this.StartSubtask(
                            policy.RetentionPolicy_Id,
                            c => this.ExecutePolicyAsync(c, policy),
                            policy.GetFriendlyName());
                    }
                }
            }
        }
        /// <summary>
        /// Exceptions from building, checking or recording the policy are logged rather than
        /// rethrown, so the finally block runs and hands off to the next queued policy.
        /// </summary>
        private async Task ExecutePolicyAsync(SubtaskContext context, RetentionPolicies_Extended policy)
        {
            int executionId;
            try
            {
                var policyRunner = RetentionPolicyBase.CreateRetentionPolicy(policy);
                policyRunner.MessageLogged += (s, e) => LogSink.Log(context, e.Level, e.Message, e.Details);
                if (await policyRunner.ShouldRunAsync())
                {
                    // A null result from the database call makes the Value access throw, and the
                    // catch below logs it.
                    executionId = (await DB.Executions_CreateRetentionPolicyExecutionAsync(
                        policy.RetentionPolicy_Id,
                        YNIndicator.No,
                        BuildMasterConfig.Service.HighAvailabilityMode ? YNIndicator.Yes : YNIndicator.No,
                        null
                        ).ConfigureAwait(false))!.Value;
                    LogSink.LogDebug(policyRunner, ($"Created retention policy execution (ID={executionId})."));
                }
                else
                {
                    LogSink.LogDebug(context, $"Retention policy (ID={policy.RetentionPolicy_Id}) will not purge.");
                }
            }
            catch (Exception ex)
            {
                LogSink.LogError(context, $"Error executing retention policy (ID={policy.RetentionPolicy_Id}): {ex.Message}");
            }
            finally
            {
                // Same lock as EnqueuePolicies, so a concurrent timed run cannot start a second
                // subtask between this queue check and the flag update.
                lock (this.queuedPolicies)
                {
                    if (this.queuedPolicies.Count > 0)
                    {
                        // The flag stays true across the hand-off, so policies arriving meanwhile
                        // are queued instead of running alongside.
                        this.anyRunning = true;
                        var nextInLine = this.queuedPolicies.Dequeue();
                        this.StartSubtask(
                            nextInLine.RetentionPolicy_Id,
                            c => this.ExecutePolicyAsync(c, nextInLine),
                            nextInLine.GetFriendlyName());
                    }
                    else
                    {
                        // Set the queue running flag
                        this.anyRunning = false;
                    }
                }
            }
        }
    }
}
