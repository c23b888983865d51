using System.Threading.Tasks;

namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// A host that changes the context for the body of a "with" block (for directives that the engine
/// does not know itself); a null result leaves the context as it is.
/// </summary>
public interface IExtendedContextSetter
{
    Task<object> GetExternalContextAsync(ScopedStatementBlock block, IExecuterContext currentContext);
}
