/*
 * This exception fails an operation that needs a server context when none is set, and its message
 * tells the user how to supply one.
 */
using Privobex.ExecutionEngine.Executer;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter
{
    internal sealed class AgentRequiredException : ExecutionFailureException
    {
        public AgentRequiredException()
            : base("This operation requires a valid server context. Use a \"for server ...\" block to set the server context. Alternatively, specify a server or role in the pipeline stage target.")
        {
        }
    }
}
