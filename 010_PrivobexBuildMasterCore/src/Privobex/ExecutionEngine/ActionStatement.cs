using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ExecutionEngine.Parser.Processor;

namespace Privobex.ExecutionEngine;

/// <summary>
/// Runs an operation, which the host looks up by name.
/// <code>Ns::Operation positional(Name: value, Output =&gt; $variable);</code>
/// </summary>
public sealed class ActionStatement : Statement
{
    /// <param name="forEachItem">Unused by plans written in text; callers pass null.</param>
    public ActionStatement(QualifiedName actionName, IReadOnlyDictionary<string, string> arguments = null, string forEachItem = null, IReadOnlyDictionary<string, RuntimeVariableName> namedReturn = null, IEnumerable<string> positionalArguments = null)
    {
        this.ActionName = actionName ?? throw new ArgumentNullException(nameof(actionName));
        this.Arguments = new Dictionary<string, string>(arguments ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        this.OutArguments = new Dictionary<string, RuntimeVariableName>(namedReturn ?? new Dictionary<string, RuntimeVariableName>(), StringComparer.OrdinalIgnoreCase);
        this.PositionalArguments = (positionalArguments ?? []).ToArray();
    }

    public QualifiedName ActionName { get; }
    /// <summary>
    /// Argument names mapped to their unevaluated values.
    /// </summary>
    public IReadOnlyDictionary<string, string> Arguments { get; }
    /// <summary>
    /// Output names of the operation mapped to the variables that receive them.
    /// </summary>
    public IReadOnlyDictionary<string, RuntimeVariableName> OutArguments { get; }
    public IReadOnlyList<string> PositionalArguments { get; }

    public override void Write(ScriptWriter writer)
    {
        var head = this.ActionName.FullName;
        if (this.PositionalArguments.Count > 0)
            head += " " + string.Join(", ", this.PositionalArguments.Select(ScriptWriter.FormatValue));

        var named = this.Arguments.Select(a => a.Key + ": " + ScriptWriter.FormatValue(a.Value))
            .Concat(this.OutArguments.Select(a => a.Key + " => " + a.Value))
            .ToList();

        if (named.Count == 0)
        {
            writer.WriteLine(head + ";");
            return;
        }

        writer.WriteLine(head);
        writer.WriteLine("(");
        for (int i = 0; i < named.Count; i++)
            writer.WriteLine("    " + named[i] + (i < named.Count - 1 ? "," : string.Empty));
        writer.WriteLine(");");
    }
}
