using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Execution
{
    /// <summary>
    /// A scope of an execution's log in the database. Logging does not wait: the scopes of one
    /// execution share a queue that writes scope starts, entries and scope ends in the order they
    /// were made; <see cref="CompleteAllAsync"/> waits until the queue is written. Disposing ends the scope.
    /// </summary>
    public sealed class ScopedExecutionLog : ILogSink, IDisposable
    {
        private readonly Writer writer;
        private int? sequence;
        private int disposed;

        private ScopedExecutionLog(Writer writer, string name, ScopedExecutionLog parent)
        {
            this.writer = writer;
            var startDate = DateTime.UtcNow;
            writer.Enqueue(() => this.sequence = DB.Executions_CreateLogScope(writer.ExecutionId, PrivobexLib.UTF8Encoding.GetBytes(name ?? string.Empty), parent?.sequence, startDate));
        }

        public int ExecutionId => this.writer.ExecutionId;

        /// <summary>Starts the root scope of the execution's log.</summary>
        public static ScopedExecutionLog Create(int executionId) => new(new Writer(executionId), string.Empty, null);

        public ScopedExecutionLog CreateChildScope(string name) => new(this.writer, name, this);

        public void Log(IMessage message)
        {
            if (message == null)
                return;

            var text = string.IsNullOrEmpty(message.Details) ? message.Message : message.Message + Environment.NewLine + message.Details;
            var date = DateTime.UtcNow;
            this.writer.Enqueue(() => DB.Executions_AddLogEntry(this.writer.ExecutionId, this.sequence, (int)message.Level, PrivobexLib.UTF8Encoding.GetBytes(text ?? string.Empty), date));
        }
        public void Log(IEnumerable<IMessage> messages)
        {
            foreach (var message in messages ?? [])
                this.Log(message);
        }

        /// <summary>Completes once everything logged so far in any scope of this execution is written.</summary>
        public Task CompleteAllAsync() => this.writer.Tail;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref this.disposed, 1) != 0)
                return;

            var endDate = DateTime.UtcNow;
            this.writer.Enqueue(() => DB.Executions_CompleteLogScope(this.writer.ExecutionId, this.sequence, endDate));
        }

        private sealed class Writer(int executionId)
        {
            private readonly object syncLock = new();
            private Task tail = Task.CompletedTask;

            public int ExecutionId { get; } = executionId;
            public Task Tail
            {
                get
                {
                    lock (this.syncLock)
                        return this.tail;
                }
            }

            public void Enqueue(Action write)
            {
                lock (this.syncLock)
                {
                    this.tail = this.tail.ContinueWith(
                        _ =>
                        {
                            try
                            {
                                write();
                            }
                            catch (Exception ex)
                            {
                                // a log that can't be written must not fail the execution
                                Logger.Log(MessageLevel.Error, $"Could not write to the log of execution {this.ExecutionId}: {ex.Message}", "Executions", ex.ToString(), ex);
                            }
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.None,
                        TaskScheduler.Default
                    );
                }
            }
        }
    }
}
