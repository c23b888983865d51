using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Privobex.Data;

/// <summary>
/// The result sets of one routine call, already read from the database. Each <see cref="Read{T}()"/>
/// takes the next set and maps its rows onto <typeparamref name="T"/> by column name.
/// </summary>
public sealed class StrongDataReader
{
    private readonly IReadOnlyList<ResultSet> sets;
    private int next;

    internal StrongDataReader(IReadOnlyList<ResultSet> sets, object scalar = null)
    {
        this.sets = sets;
        this.ScalarValue = scalar;
    }

    /// <summary>The value of a scalar call (null for DBNull).</summary>
    public object ScalarValue { get; }

    public static IEnumerable<T> Read<T>(StrongDataReader reader) => reader.Read<T>();

    public IEnumerable<T> Read<T>()
    {
        if (this.next >= this.sets.Count)
            return [];

        var set = this.sets[this.next++];
        var setters = set.Columns.Select(c => FindSetter(typeof(T), c)).ToArray();
        var list = new List<T>(set.Rows.Count);
        foreach (var row in set.Rows)
        {
            // Row classes without a parameterless constructor are created empty and filled by member.
            object item = typeof(T).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes) is not null
                ? Activator.CreateInstance(typeof(T), true)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(T));
            for (int i = 0; i < setters.Length; i++)
                setters[i]?.Invoke(item, row[i]);
            list.Add((T)item);
        }
        return list;
    }

    private static Action<object, object> FindSetter(Type type, string column)
    {
        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase;
        var property = type.GetProperty(column, flags);
        if (property is not null)
        {
            // Get-only auto properties are set through their backing field.
            if (property.CanWrite)
                return (o, v) => property.SetValue(o, ConvertTo(v, property.PropertyType));
            var backing = type.GetField($"<{property.Name}>k__BackingField", flags);
            if (backing is not null)
                return (o, v) => backing.SetValue(o, ConvertTo(v, backing.FieldType));
            return null;
        }

        var field = type.GetField(column, flags);
        return field is null ? null : (o, v) => field.SetValue(o, ConvertTo(v, field.FieldType));
    }

    /// <summary>
    /// Converts a database value to a member's type: enums from their number or name, bool from
    /// Y/N, types with a conversion operator or a static Parse(string) through those.
    /// </summary>
    public static object ConvertTo(object value, Type target)
    {
        if (value is null or DBNull)
            return target.IsValueType && Nullable.GetUnderlyingType(target) is null ? Activator.CreateInstance(target) : null;

        var type = Nullable.GetUnderlyingType(target) ?? target;
        if (value is char c && type != typeof(char))
            value = c.ToString();
        if (type.IsInstanceOfType(value))
            return value;
        if (type.IsEnum)
            return value is string s ? Enum.Parse(type, s, true) : Enum.ToObject(type, value);
        if (type == typeof(bool) && value is string or char)
            return string.Equals(value.ToString(), "Y", StringComparison.OrdinalIgnoreCase);
        if (type == typeof(string))
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        if (type == typeof(DateTimeOffset) && value is DateTime dt)
            return new DateTimeOffset(dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt);

        foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
        {
            if (m.Name is "op_Implicit" or "op_Explicit" && m.ReturnType == type && m.GetParameters()[0].ParameterType.IsInstanceOfType(value))
                return m.Invoke(null, [value]);
        }

        var parse = type.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, [typeof(string)]);
        if (parse is not null)
            return parse.Invoke(null, [Convert.ToString(value, CultureInfo.InvariantCulture)]);

        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    internal sealed record ResultSet(string[] Columns, List<object[]> Rows);
}
