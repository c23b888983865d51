using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ExecutionEngine;

/// <summary>
/// A sequence of statements with the modules declared in it. Variables first set inside a block,
/// and its modules, are seen only inside it.
/// </summary>
public sealed class ScopedStatementBlock
{
    public ScopedStatementBlock(params Statement[] statements)
        : this((IEnumerable<Statement>)statements, null)
    {
    }
    public ScopedStatementBlock(IEnumerable<Statement> statements)
        : this(statements, null)
    {
    }
    public ScopedStatementBlock(IEnumerable<Statement> statements, IEnumerable<NamedTemplate> templates)
    {
        this.Statements = (statements ?? []).ToArray();
        var dictionary = new Dictionary<string, NamedTemplate>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in templates ?? [])
            dictionary[t.Name] = t;
        this.Templates = dictionary;
    }

    public IReadOnlyList<Statement> Statements { get; }
    public IReadOnlyDictionary<string, NamedTemplate> Templates { get; }
    /// <summary>
    /// The statement whose body this block is; null for a whole script.
    /// </summary>
    public Statement Parent { get; internal set; }

    /// <summary>
    /// Writes the modules, then the statements, without enclosing braces.
    /// </summary>
    public void Write(ScriptWriter writer)
    {
        foreach (var template in this.Templates.Values)
            template.Write(writer);
        foreach (var statement in this.Statements)
            statement.Write(writer);
    }

    internal ScopedStatementBlock Adopt(Statement parent)
    {
        this.Parent = parent;
        return this;
    }
}
