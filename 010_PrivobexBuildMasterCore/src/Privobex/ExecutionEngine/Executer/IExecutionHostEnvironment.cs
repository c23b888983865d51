using System.Threading.Tasks;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.ExecutionEngine.Executer;

/// <summary>
/// What the program running a plan provides to the <see cref="ExecuterThread"/>: operations (looked
/// up and run by name), contexts, global variables and modules, log scopes, and the evaluation of
/// variable functions.
/// </summary>
public interface IExecutionHostEnvironment
{
    object DefaultExternalContext { get; }

    Task<ActionExecutionResult> ExecuteActionAsync(ActionStatement actionStatement, IExecuterContext context);
    /// <summary>
    /// Returns the context of a "for type value" block, or <see cref="ExecuterThread.SkipToken"/>
    /// to skip the block.
    /// </summary>
    Task<object> GetExternalContextAsync(string contextType, string contextValue, IExecuterContext currentContext);
    Task<IRuntimeVariable> TryGetGlobalVariableAsync(RuntimeVariableName variableName, IExecuterContext context);
    Task<NamedTemplate> TryGetGlobalTemplateAsync(string templateName, IExecuterContext context);
    ActiveNamedScope CreateLogScope(ScopeIdentifier current, ActiveNamedScope parent);
    IVariableEvaluationContext GetVariableEvaluationContext(IExecuterContext context);
}
