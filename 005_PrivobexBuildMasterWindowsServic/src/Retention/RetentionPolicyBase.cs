/*
 * Base type for retention policies. A factory chooses the concrete policy from the purge type
 * code, and ShouldRunAsync decides whether a purge should run now. That check requires the policy
 * to have gone unmodified for 30 minutes and the current UTC time to fall inside the optional
 * purge window. It then defers to the overridable IsReadyToRunAsync. Log forwards each message to
 * MessageLogged subscribers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Retention;

internal abstract class RetentionPolicyBase : ILogSink
{
    protected RetentionPolicyBase(RetentionPolicies_Extended policy)
    {
        this.Policy = policy;
    }

    public event EventHandler<LogMessageEventArgs>? MessageLogged;

    public RetentionPolicies_Extended Policy { get; }
    public bool Simulation { get; set; }

    public static RetentionPolicyBase CreateRetentionPolicy(RetentionPolicies_Extended policy)
    {
        // The code match ignores case, so "r" and "R" both select ReleaseRetentionPolicy.
        return AH.Switch<string, RetentionPolicyBase>(policy.PurgeType_Code, StringComparer.OrdinalIgnoreCase)
            .Case("R", () => new ReleaseRetentionPolicy(policy))
            .Case("B", () => new BuildRetentionPolicy(policy))
            .Case("L", () => new ExecutionLogRetentionPolicy(policy))
            .Case("A", () => new ArtifactRetentionPolicy(policy))
            .End();
    }

    public ValueTask<bool> ShouldRunAsync()
    {
        var now = DateTime.UtcNow;
        // A policy that was never modified uses its creation date, so a newly created policy also
        // waits 30 minutes.
        var timeModified = this.Policy.ModifiedOn_Date ?? this.Policy.CreatedOn_Date;
        if ((now - timeModified).TotalMinutes < 30)
        {
            this.LogDebug($"Retention policy was recently modified, waiting at least 30 minutes before running.");
            return new ValueTask<bool>(false);
        }

        if (!this.CheckDayTimeFrequencyCondition())
        {
            this.LogDebug($"Not executing retention policy because current time is not in the specified policy window.");
            return new ValueTask<bool>(false);
        }

        return this.IsReadyToRunAsync();
    }
    public abstract Task PurgeAsync(CancellationToken cancellationToken);

    public void Log(IMessage message)
    {
        this.MessageLogged?.Invoke(this, new LogMessageEventArgs(message.Level, message.Message));
    }

    protected virtual ValueTask<bool> IsReadyToRunAsync()
    {
        return new ValueTask<bool>(true);
    }

    private bool CheckDayTimeFrequencyCondition()
    {
        // With no window start configured, the policy may run at any time of day.
        if (this.Policy.PurgeWindow_Start_Minutes == null)
            return true;

        var now = DateTime.UtcNow;
        var startTime = new TimeSpan(0, (int)this.Policy.PurgeWindow_Start_Minutes!, 0);
        var duration = new TimeSpan(0, (int)this.Policy.PurgeWindow_Duration_Minutes!, 0);
        // Example: start 1380 (23:00) and duration 120 give 25:00, whose Days is 1, so the
        // wrapping branch allows times after 23:00 or before 01:00 UTC. Start 60 and duration 30
        // give the window 01:00 to 01:30, with both ends excluded.
        var totalTime = startTime + duration;
        if (totalTime.Days == 0)
            // straightforward: between startTime and total time
            return startTime < now.TimeOfDay && now.TimeOfDay < totalTime;

        // window wraps past midnight: after startTime or before the end time on the next day
        return startTime < now.TimeOfDay || now.TimeOfDay < (totalTime - TimeSpan.FromDays(1));
    }
}
