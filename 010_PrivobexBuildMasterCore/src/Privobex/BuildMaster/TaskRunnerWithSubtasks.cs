using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Messaging;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster
{
    /// <summary>
    /// A task runner whose work is split into subtasks, each keyed by an id. While a subtask with an
    /// id runs, starting another with the same id gives the running one instead.
    /// </summary>
    public abstract class TaskRunnerWithSubtasks<TId> : TaskRunner
    {
        private readonly ConcurrentDictionary<TId, SubtaskContext> subtasks = new();

        protected void StartSubtask(TId id, Func<SubtaskContext, Task> action, string description, object context = null)
        {
            _ = this.RunSubtaskAsync(id, action, description, context);
        }

        protected Task RunSubtaskAsync(TId id, Func<SubtaskContext, Task> action, string description, object context = null)
        {
            var subtask = new SubtaskContext(this, id, description, context, this.CancellationToken);
            var start = new Task<Task>(async () =>
            {
                try
                {
                    await action(subtask).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (subtask.CancellationToken.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    subtask.LogError("Unhandled exception in subtask: " + ex.Message, ex);
                }
                finally
                {
                    this.subtasks.TryRemove(new(id, subtask));
                }
            });
            subtask.Task = start.Unwrap();

            var running = this.subtasks.GetOrAdd(id, subtask);
            if (!ReferenceEquals(running, subtask))
                return running.Task;

            start.Start(TaskScheduler.Default);
            return subtask.Task;
        }

        protected bool IsSubtaskRunning(TId id) => this.subtasks.ContainsKey(id);

        internal override TaskRunnerSubtaskStatus[] GetSubtasks() => this.subtasks.Values.Select(s => new TaskRunnerSubtaskStatus(s.Id?.ToString(), s.StartTime, s.Description)).ToArray();

        /// <summary>
        /// What a subtask gets: its id, the runner's cancellation token, and a log that writes under
        /// the runner's name.
        /// </summary>
        public sealed class SubtaskContext : ILogSink
        {
            private readonly TaskRunner runner;

            internal SubtaskContext(TaskRunner runner, TId id, string description, object context, CancellationToken cancellationToken)
            {
                this.runner = runner;
                this.Id = id;
                this.Description = description;
                this.Context = context;
                this.CancellationToken = cancellationToken;
            }

            public TId Id { get; }
            public string Description { get; set; }
            /// <summary>What the subtask concerns (a server, a requirement's log context…), as its starter gave it.</summary>
            public object Context { get; }
            public CancellationToken CancellationToken { get; }
            public DateTimeOffset StartTime { get; } = DateTimeOffset.Now;
            internal Task Task { get; set; } = Task.CompletedTask;

            public void Log(IMessage message) => this.runner.Log(message);
            public void LogDebug(string message, string details) => this.Log(new LogMessageEventArgs(MessageLevel.Debug, message, null, details));
        }
    }
}
