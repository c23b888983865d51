/*
 * Holds a validated variable name together with its type, read from or written as a sigil followed
 * by the name. TryParse takes the first character as the sigil and checks the rest with
 * IsLegalVariableName before building the instance. Equality and hashing both ignore case in the
 * name but require the same type.
 */
using System;

namespace Privobex.ExecutionEngine;

/// <summary>
/// The name of a plan variable with its type: $name, @name or %name. Names compare ignoring case.
/// </summary>
public sealed class RuntimeVariableName : IEquatable<RuntimeVariableName>
{
    public RuntimeVariableName(string name, RuntimeValueType type)
    {
        if (!IsLegalVariableName(name))
            throw new ArgumentException($"\"{name}\" is not a legal variable name.", nameof(name));

        this.Name = name;
        this.Type = type;
    }

    public string Name { get; }
    public RuntimeValueType Type { get; }

    /// <summary>
    /// A name is letters, digits and underscores.
    /// </summary>
    public static bool IsLegalVariableName(string name)
    {
        if (string.IsNullOrEmpty(name))
            return false;

        foreach (var c in name)
        {
            if (!IsNameChar(c))
                return false;
        }

        return true;
    }
    /// <summary>
    /// char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII ones.
    /// </summary>
    internal static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    public static RuntimeVariableName Parse(string s) => TryParse(s) ?? throw new FormatException($"\"{s}\" is not a valid variable name; expected $name, @name or %name.");
    public static RuntimeVariableName TryParse(string s)
    {
        // For example, "$build_1" gives a Scalar named build_1, while "$", "#x" and "@a-b" all
        // return null.
        if (string.IsNullOrEmpty(s) || s.Length < 2)
            return null;

        var type = GetType(s[0]);
        if (type == null || !IsLegalVariableName(s[1..]))
            return null;

        return new RuntimeVariableName(s[1..], type.Value);
    }

    internal static RuntimeValueType? GetType(char sigil) => sigil switch
    {
        '$' => RuntimeValueType.Scalar,
        '@' => RuntimeValueType.Vector,
        '%' => RuntimeValueType.Map,
        _ => null
    };
    internal static char GetSigil(RuntimeValueType type) => type switch
    {
        RuntimeValueType.Vector => '@',
        RuntimeValueType.Map => '%',
        _ => '$'
    };

    public bool Equals(RuntimeVariableName other) => other is not null && other.Type == this.Type && string.Equals(other.Name, this.Name, StringComparison.OrdinalIgnoreCase);
    public override bool Equals(object obj) => this.Equals(obj as RuntimeVariableName);
    public override int GetHashCode() => HashCode.Combine(this.Type, StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name));
    public override string ToString() => GetSigil(this.Type) + this.Name;
}
