using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Execution;

namespace Privobex.BuildMaster.GeneralExecutions
{
    /// <summary>
    /// A manual execution's work (importing an application, infrastructure…), stored as
    /// persisted-object XML in the execution's configuration and run by the service.
    /// </summary>
    public abstract class GeneralExecution
    {
        public abstract Task ExecuteAsync(IGeneralExecutionContext context);

        /// <summary>How far the work is; null when it reports nothing.</summary>
        public virtual ActiveExecutionStatus GetProgress() => null;
    }

    /// <summary>What a general execution runs in: its execution, cancellation and log.</summary>
    public interface IGeneralExecutionContext
    {
        int ExecutionId { get; }
        CancellationToken CancellationToken { get; }
        ScopedExecutionLog Log { get; }
    }

    /// <summary>A general execution that works on one application.</summary>
    public interface IApplicationGeneralExecution
    {
        int? ApplicationId { get; }
    }
}
