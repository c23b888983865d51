using System.Threading.Tasks;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.Extensibility.Operations
{
    /// <summary>
    /// An operation that the plan executer runs: it is given the context it runs in, and while it runs
    /// it can be asked how far it is.
    /// </summary>
    public interface IExecutingOperation
    {
        Task ExecuteAsync(IOperationExecutionContext context);
        /// <summary>Null while the operation has nothing to report.</summary>
        ExecutingOperationProgress GetProgress();
    }

    /// <summary>Where a running operation runs (the server, its agent, the directory); the host provides it.</summary>
    public interface IOperationExecutionContext
    {
    }

    /// <summary>What a running operation reports of itself: the progress of the statement that runs it.</summary>
    public sealed class ExecutingOperationProgress(OperationProgress statementProgress)
    {
        public OperationProgress StatementProgress { get; } = statementProgress;
    }
}
