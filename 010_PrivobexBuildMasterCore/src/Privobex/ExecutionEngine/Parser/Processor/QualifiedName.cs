/*
 * Splits a name such as "ns::Name" into namespace and name, and compares two names by their full
 * text, ignoring case.
 */
using System;

namespace Privobex.ExecutionEngine.Parser.Processor;

/// <summary>
/// A name with an optional namespace, written "Namespace::Name".
/// </summary>
public sealed class QualifiedName : IEquatable<QualifiedName>
{
    /// <param name="name">The name, or a whole "Namespace::Name" when no namespace is given.</param>
    public QualifiedName(string name, string @namespace = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);

        // The name is split only when no namespace is passed in, and only at the first "::", so
        // "a::b::c" gives namespace "a" and name "b::c".
        int sep = @namespace == null ? name.IndexOf("::", StringComparison.Ordinal) : -1;
        if (sep >= 0)
        {
            @namespace = name[..sep];
            name = name[(sep + 2)..];
        }

        // Catches input such as "ns::", which has nothing after the separator.
        if (name.Length == 0)
            throw new ArgumentException($"\"{@namespace}::\" has no name after the namespace.", nameof(name));

        this.Name = name;
        // An empty namespace, as in "::Name", becomes null, so FullName is just "Name".
        this.Namespace = string.IsNullOrEmpty(@namespace) ? null : @namespace;
    }

    public string Name { get; }
    public string Namespace { get; }
    public string FullName => this.Namespace == null ? this.Name : this.Namespace + "::" + this.Name;

    public static implicit operator QualifiedName(string fullName) => fullName == null ? null : new QualifiedName(fullName);

    /// <summary>
    /// Equals and GetHashCode both use FullName with OrdinalIgnoreCase, so equal names always hash
    /// alike.
    /// </summary>
    public bool Equals(QualifiedName other) => other is not null && string.Equals(this.FullName, other.FullName, StringComparison.OrdinalIgnoreCase);
    public override bool Equals(object obj) => this.Equals(obj as QualifiedName);
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.FullName);
    public override string ToString() => this.FullName;
}
