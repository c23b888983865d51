/*
 * Holds a module as its name, its parameters keyed by their Name ignoring case, and its body
 * block, and writes itself back as "module Name<...>" text followed by the body through a
 * ScriptWriter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ExecutionEngine;

/// <summary>
/// A module: a named block with typed parameters, run by a "call" statement.
/// <code>module Name&lt;$a, @b&gt; { ... }</code>
/// </summary>
public sealed class NamedTemplate
{
    public NamedTemplate(string name, IEnumerable<RuntimeVariableName> parameters, ScopedStatementBlock body)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        this.Name = name;
        // ToDictionary throws ArgumentException on two parameters whose names differ only in case;
        // ScriptParser checks for this first so that it can give its own message.
        this.Parameters = (parameters ?? []).ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
        this.Body = body ?? new ScopedStatementBlock();
    }

    public string Name { get; }
    public IReadOnlyDictionary<string, RuntimeVariableName> Parameters { get; }
    public ScopedStatementBlock Body { get; }

    public void Write(ScriptWriter writer)
    {
        // The angle brackets are left out entirely when there are no parameters.
        var parameters = this.Parameters.Count > 0 ? "<" + string.Join(", ", this.Parameters.Values) + ">" : string.Empty;
        writer.WriteLine("module " + this.Name + parameters);
        writer.WriteBlock(this.Body);
    }
}
