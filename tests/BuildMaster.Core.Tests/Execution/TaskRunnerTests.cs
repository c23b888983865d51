/*
 * Tests TaskRunnerManager and TaskRunnerWithSubtasks with ProbeRunner. ProbeRunner records each
 * run's argument, or "timed" for a run without one, in a BlockingCollection and throws for "fail".
 * A Manager subclass fixes IsPrimary. The tests show a run at start, runs requested by name with
 * any casing, recovery after a throwing run, primary-only runners held back on a non-primary node,
 * and subtasks that share an id sharing one task that is listed in the status while it runs.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.ClusterManagement;
using Xunit;

namespace BuildMaster.Core.Tests.Execution;

public sealed class TaskRunnerTests
{
    /// <summary>
    /// The display name is the name the manager looks runners up by and reports in its status.
    /// </summary>
    [DisplayName("Probe Runner")]
    private sealed class ProbeRunner : TaskRunnerWithSubtasks<int>
    {
        public readonly BlockingCollection<object> Runs = new();
        public bool PrimaryOnly { get; init; }
        /// <summary>
        /// With a one-hour interval and no startup delay, the only timed run during a test is the
        /// one at start.
        /// </summary>
        public override TimeSpan TimedInterval => TimeSpan.FromHours(1);
        public override TimeSpan StartupDelay => TimeSpan.Zero;
        public override bool ExecuteOnlyWhenPrimary => this.PrimaryOnly;

        protected override Task RunAsync(object arguments, CancellationToken cancellationToken)
        {
            this.Runs.Add(arguments ?? "timed");
            if ("fail".Equals(arguments))
                throw new InvalidOperationException("fails on purpose");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Exposes the protected RunSubtaskAsync; the description is "probe " plus the id.
        /// </summary>
        public Task Subtask(int id, Func<SubtaskContext, Task> action) => this.RunSubtaskAsync(id, action, "probe " + id);
    }

    private sealed class Manager(bool primary, params TaskRunner[] runners) : TaskRunnerManager(runners)
    {
        public override bool IsPrimary => primary;
    }

    /// <summary>
    /// Returns "none" after 10 seconds so a missing run fails an assertion instead of hanging.
    /// </summary>
    private static object Next(ProbeRunner r) => r.Runs.TryTake(out var v, TimeSpan.FromSeconds(10)) ? v : "none";

    [Fact]
    public void RunsOnStartAndOnRequestByNameAndSurvivesAFailingRun()
    {
        var runner = new ProbeRunner();
        using var manager = new Manager(true, runner);
        manager.Start();
        Assert.Equal("timed", Next(runner));

        manager.RunOnceAsync("probe runner", "fail");
        Assert.Equal("fail", Next(runner));
        manager.RunOnceAsync("Probe Runner", 42);
        Assert.Equal(42, Next(runner));

        // The indexer throws KeyNotFoundException for an unknown runner name.
        Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => manager["Nobody"]);
        Assert.Equal("Probe Runner", manager.GetStatus().Single().TaskRunnerName);
    }

    [Fact]
    public void PrimaryOnlyRunnersWaitWhileTheNodeIsNotPrimary()
    {
        var runner = new ProbeRunner { PrimaryOnly = true };
        using var manager = new Manager(false, runner);
        manager.Start();
        manager.RunOnceAsync("Probe Runner", 1);
        // Nothing arrives within 500 ms, not even the run at start, while the node is not primary.
        Assert.False(runner.Runs.TryTake(out _, TimeSpan.FromMilliseconds(500)));
    }

    [Fact]
    public async Task ASubtaskIdRunsOnceAtATimeAndShowsInTheStatus()
    {
        var runner = new ProbeRunner();
        using var manager = new Manager(true, runner);
        var gate = new TaskCompletionSource();
        int calls = 0;
        // The first action waits on the gate, so subtask 7 is still running when the second
        // request comes in.
        var first = runner.Subtask(7, async _ => { Interlocked.Increment(ref calls); await gate.Task; });
        var second = runner.Subtask(7, _ => { Interlocked.Increment(ref calls); return Task.CompletedTask; });

        // The second request gets the same task, and its action never runs: calls stays 1.
        Assert.Same(first, second);
        Assert.Equal("7", manager.GetStatus().Single().Subtasks.Single().Id);
        gate.SetResult();
        await first;
        Assert.Equal(1, calls);
        // A finished subtask drops out of the status.
        Assert.Empty(manager.GetStatus().Single().Subtasks);
    }
}
