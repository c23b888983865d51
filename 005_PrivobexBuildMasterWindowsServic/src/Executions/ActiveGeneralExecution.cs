/*
 * Runs a manual execution whose configuration is stored as persisted object XML. ExecuteAsync
 * deserializes that XML into a GeneralExecution and runs it with a context holding the execution
 * id, the shared cancellation token and a scoped log. Whatever happens, it then marks the
 * execution complete in the database. GetStatus reports the running object's progress once it
 * exists. Cancel signals the token source whose token that object received.
 */
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.Diagnostics;
using Privobex.Serialization;

#nullable enable

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    internal sealed class ActiveGeneralExecution : ActiveExecution
    {
        private readonly ManualExecutions_Extended exec;
        /// <summary>
        /// Stays null until deserialization succeeds, so GetStatus returns an empty status before
        /// the run starts or when the XML cannot be read; volatile so status reads see the
        /// assignment made in ExecuteAsync.
        /// </summary>
        private volatile GeneralExecution? current;
        private readonly CancellationTokenSource tokenSource = new();

        public ActiveGeneralExecution(ManualExecutions_Extended exec) => this.exec = exec;

        public override string Description => "Manual execution (" + this.exec.ExecutionType_Name + ")";

        public override ActiveExecutionStatus GetStatus()
        {
            return this.current?.GetProgress() ?? new ActiveExecutionStatus(null, null);
        }
        public override void Cancel()
        {
            // A cancel issued before ExecuteAsync starts still takes effect, because the context
            // is built from this same, already cancelled, token.
            this.tokenSource?.Cancel();
        }
        public override async Task ExecuteAsync()
        {
            try
            {
                using var logger = ScopedExecutionLog.Create(this.exec.Execution_Id);
                // Deserialization and execution failures are written to the execution's own log
                // instead of propagating, and the finally block still completes the log.
                try
                {
                    var generalExecution = Persistence.DeserializeFromPersistedObjectXml<GeneralExecution>(this.exec.Execution_Configuration, true);
                    this.current = generalExecution;

                    await generalExecution.ExecuteAsync(new Context(
                        this.exec.Execution_Id,
                        this.tokenSource.Token,
                        logger
                    ));
                }
                catch (Exception ex)
                {
                    logger.LogError("Unhandled exception: " + ex.ToString());
                }
                finally
                {
                    await logger.CompleteAllAsync();
                }
            }
            finally
            {
                // Sits in the outer finally so the record is completed even if creating or
                // completing the log throws; no status code is passed here.
                await DB.Executions_CompleteExecutionAsync(this.exec.Execution_Id, null);
            }
        }
        protected override void Dispose(bool disposing)
        {
            this.tokenSource.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Plain carrier that exposes the three values handed in by ExecuteAsync.
        /// </summary>
        private sealed class Context(int executionId, CancellationToken cancellationToken, ScopedExecutionLog log) : IGeneralExecutionContext
        {
            public int ExecutionId { get; } = executionId;
            public CancellationToken CancellationToken { get; } = cancellationToken;
            public ScopedExecutionLog Log { get; } = log;
        }
    }
}
