using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Messaging;

namespace Privobex.BuildMaster.ClusterManagement
{
    /// <summary>
    /// Runs a fixed set of task runners, each in its own loop, from <see cref="Start"/> until
    /// <see cref="Dispose"/>. Runners are found by name, ignoring case.
    /// </summary>
    public abstract class TaskRunnerManager : IDisposable
    {
        private readonly TaskRunner[] taskRunners;
        private CancellationTokenSource cancellationSource;
        private Task[] loops = [];

        protected TaskRunnerManager(params TaskRunner[] taskRunners)
        {
            this.taskRunners = taskRunners;
            foreach (var runner in taskRunners)
                runner.Manager = this;
        }

        /// <summary>Runners that run only on the primary node skip their timed runs while this is false.</summary>
        public virtual bool IsPrimary => true;

        /// <exception cref="KeyNotFoundException">No runner has this name.</exception>
        public TaskRunner this[string name] => this.taskRunners.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"There is no task runner named \"{name}\".");

        public void Start()
        {
            if (this.cancellationSource != null)
                throw new InvalidOperationException("The task runners are already started.");

            this.cancellationSource = new CancellationTokenSource();
            var token = this.cancellationSource.Token;
            this.loops = this.taskRunners.Select(r => Task.Run(() => r.RunLoopAsync(token))).ToArray();
        }

        /// <summary>
        /// Asks the named runner to run now with the arguments, without waiting for its interval; the
        /// run happens in the runner's loop, once it is started.
        /// </summary>
        public Task RunOnceAsync(string name, object arguments)
        {
            this[name].RequestRun(arguments);
            return Task.CompletedTask;
        }

        public IEnumerable<TaskRunnerStatus> GetStatus() => this.taskRunners.Select(r => new TaskRunnerStatus(r.Name, r.LastRunTime, r.NextRunTime, r.GetSubtasks()));

        public void Dispose()
        {
            var source = this.cancellationSource;
            if (source == null)
                return;

            this.cancellationSource = null;
            source.Cancel();
            try
            {
                // runners get a few seconds to end their current run
                Task.WaitAll(this.loops, TimeSpan.FromSeconds(5));
            }
            catch (AggregateException)
            {
            }
            source.Dispose();
        }
    }
}
