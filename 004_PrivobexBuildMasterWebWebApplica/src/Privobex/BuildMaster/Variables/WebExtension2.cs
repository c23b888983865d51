using Privobex.BuildMaster.Extensibility;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.Variables;

/// <summary>
/// Evaluates a variable's custom renderer: the renderer's text with its variables replaced, in the given context,
/// where the rendered value itself is the variable Value ($Value, @Value or %Value as the value's type).
/// </summary>
internal static class WebExtension2
{
    public static async Task<RuntimeValue> Evaluate(string renderText, IBuildMasterContext context, RuntimeValue value)
    {
        var valueVariable = new BuildMasterVariable(new RuntimeVariableName("Value", value.ValueType), value, BuildMasterVariableScope.Global, false);
        return await ProcessedString.Parse(renderText).EvaluateValueAsync(new BuildMasterVariableEvaluationContext(context, [valueVariable])).ConfigureAwait(false);
    }
}
