/*
 * Holds a module call's name and its unevaluated named arguments, and writes it as script. With no
 * arguments it writes a single call line ending in a semicolon; otherwise it writes one argument
 * per line inside parentheses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ExecutionEngine.Parser.Processor;

namespace Privobex.ExecutionEngine;

/// <summary>
/// <c>call Module(a: value, b: value);</c> runs a module declared in an enclosing block or
/// supplied by the host.
/// </summary>
public sealed class CallTemplateStatement(QualifiedName templateName, IReadOnlyDictionary<string, string> arguments) : Statement
{
    public QualifiedName TemplateName { get; } = templateName;
    /// <summary>
    /// Argument names are matched case-insensitively, and a null dictionary gives no arguments.
    /// Keys that differ only in case make this copy throw.
    /// </summary>
    public IReadOnlyDictionary<string, string> Arguments { get; } = new Dictionary<string, string>(arguments ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);

    public override void Write(ScriptWriter writer)
    {
        var args = this.Arguments.Select(a => a.Key + ": " + ScriptWriter.FormatValue(a.Value)).ToList();
        if (args.Count == 0)
        {
            writer.WriteLine("call " + this.TemplateName + ";");
            return;
        }

        writer.WriteLine("call " + this.TemplateName);
        writer.WriteLine("(");
        // Every line except the last ends with a comma, so two arguments give a first line with a
        // comma and a second line without one.
        for (int i = 0; i < args.Count; i++)
            writer.WriteLine("    " + args[i] + (i < args.Count - 1 ? "," : string.Empty));
        writer.WriteLine(");");
    }
}
