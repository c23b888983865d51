using System.IO;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.ExecutionEngine.Executer;
using Privobex.IO;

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
        /// <summary>The agent of the server in context; null with no server in context.</summary>
        BuildMasterAgent Agent { get; }
        /// <summary>The directory that statements run in on the server in context.</summary>
        string WorkingDirectory { get; }
        /// <summary>Where the statement runs in the script: its variables, log scope and cancellation.</summary>
        IExecuterContext ExecuterContext { get; }
    }

    public static class OperationExecutionContextExtensions
    {
        /// <summary>
        /// A path that an operation is given, as the server in context reads it: a rooted path as it is, any other
        /// (also one that starts with ~, the working directory) under the working directory.
        /// </summary>
        public static string ResolvePath(this IOperationExecutionContext context, string path)
        {
            path ??= string.Empty;
            if (path.StartsWith('~'))
                path = path[1..];
            else if (PathEx.IsPathRooted(path))
                return path;

            var separator = context.Agent?.GetService<IFileOperationsExecuter>().DirectorySeparator ?? Path.DirectorySeparatorChar;
            return PathEx.Combine(separator, context.WorkingDirectory, path);
        }
    }

    /// <summary>What a running operation reports of itself: the progress of the statement that runs it.</summary>
    public sealed class ExecutingOperationProgress(OperationProgress statementProgress)
    {
        public OperationProgress StatementProgress { get; } = statementProgress;
    }
}
