/*
 * Holds a variable assignment and writes it back as script; the value stays unevaluated text until
 * ExecuterThread evaluates it.
 */
namespace Privobex.ExecutionEngine;

/// <summary>
/// <c>set $name = value;</c> (or @name, %name)
/// </summary>
public sealed class AssignVariableStatement(RuntimeVariableName variableName, string value) : Statement
{
    public RuntimeVariableName VariableName { get; } = variableName;
    public string TargetExpression => this.VariableName.ToString();
    /// <summary>
    /// A null value becomes the empty string, so FormatValue never receives null.
    /// </summary>
    public string VariableValue { get; } = value ?? string.Empty;

    public override void Write(ScriptWriter writer) => writer.WriteLine("set " + this.TargetExpression + " = " + ScriptWriter.FormatValue(this.VariableValue) + ";");
}
