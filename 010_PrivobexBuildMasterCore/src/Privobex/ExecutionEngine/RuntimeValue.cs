/*
 * Holds one plan value as exactly one of three kinds: a text, an array of values or a
 * case-insensitive dictionary. The constructor picks the kind and records it in ValueType. Null
 * input becomes empty text or an empty collection, so the accessors never meet a null. ToString
 * renders lists as @(...) and maps as %(key: value, ...). Equality compares the type first and
 * then the content.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.ExecutionEngine;

/// <summary>
/// An immutable value of a plan: a string, a list of values, or a map of names to values.
/// </summary>
public sealed class RuntimeValue : IEquatable<RuntimeValue>
{
    private readonly string scalar;
    private readonly IReadOnlyList<RuntimeValue> vector;
    private readonly IDictionary<string, RuntimeValue> map;

    public RuntimeValue(string value)
    {
        this.ValueType = RuntimeValueType.Scalar;
        this.scalar = value ?? string.Empty;
    }
    public RuntimeValue(IEnumerable<RuntimeValue> values)
    {
        this.ValueType = RuntimeValueType.Vector;
        // Null items become empty scalars. ToArray copies the sequence, so later changes to the
        // source list do not reach this value.
        this.vector = (values ?? []).Select(v => v ?? new RuntimeValue(string.Empty)).ToArray();
    }
    public RuntimeValue(IDictionary<string, RuntimeValue> values)
    {
        this.ValueType = RuntimeValueType.Map;
        // Keys go into a new case-insensitive dictionary. Keys that differ only in case collapse
        // into one entry, and the last one read wins.
        var copy = new Dictionary<string, RuntimeValue>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in values ?? new Dictionary<string, RuntimeValue>())
            copy[p.Key] = p.Value ?? new RuntimeValue(string.Empty);
        this.map = copy;
    }

    public RuntimeValueType ValueType { get; }

    public static implicit operator RuntimeValue(string value) => new(value);

    /// <summary>
    /// The text of a scalar; a vector or map is written the way a plan would write it.
    /// </summary>
    public string AsString() => this.ToString();
    public IEnumerable<RuntimeValue> AsEnumerable() => this.ValueType switch
    {
        RuntimeValueType.Vector => this.vector,
        RuntimeValueType.Map => this.map.Values,
        _ => [this]
    };
    public IDictionary<string, RuntimeValue> AsDictionary() => this.ValueType == RuntimeValueType.Map ? this.map : null;

    public override string ToString() => this.ValueType switch
    {
        RuntimeValueType.Vector => "@(" + string.Join(", ", this.vector.Select(v => v.ToString())) + ")",
        RuntimeValueType.Map => "%(" + string.Join(", ", this.map.Select(p => p.Key + ": " + p.Value.ToString())) + ")",
        _ => this.scalar
    };

    public bool Equals(RuntimeValue other)
    {
        if (other is null || other.ValueType != this.ValueType)
            return false;

        // Scalars compare ordinally, with case. Vectors compare item by item, in order. Maps need
        // the same count and, for each key, an equal value.
        return this.ValueType switch
        {
            RuntimeValueType.Vector => this.vector.SequenceEqual(other.vector),
            RuntimeValueType.Map => this.map.Count == other.map.Count && this.map.All(p => other.map.TryGetValue(p.Key, out var v) && p.Value.Equals(v)),
            _ => this.scalar == other.scalar
        };
    }
    public override bool Equals(object obj) => this.Equals(obj as RuntimeValue);
    /// <summary>
    /// Vectors and maps hash only by their type, which keeps equal values on equal hashes without
    /// walking their contents.
    /// </summary>
    public override int GetHashCode() => this.ValueType == RuntimeValueType.Scalar ? this.scalar.GetHashCode() : (int)this.ValueType;
}
