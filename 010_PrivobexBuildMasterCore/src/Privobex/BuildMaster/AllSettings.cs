using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Privobex.BuildMaster;

/// <summary>
/// The settings of <see cref="BuildMasterConfig"/> one by one, as the advanced settings page lists and changes them:
/// each public static property of its sections.
/// </summary>
public static class AllSettings
{
    /// <summary>
    /// The settings that can be changed; with <paramref name="showAll"/> the read-only ones too.
    /// </summary>
    public static IEnumerable<Setting> GetAllSettings(bool showAll)
    {
        return from scope in typeof(BuildMasterConfig).GetNestedTypes(BindingFlags.Public)
               from property in scope.GetProperties(BindingFlags.Public | BindingFlags.Static)
               where showAll || property.SetMethod?.IsPublic == true
               select new Setting(scope.Name, property);
    }

    /// <summary>
    /// The setting named "Scope.Property" (case ignored); null when there is none.
    /// </summary>
    public static Setting GetSetting(string name) => GetAllSettings(true).FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// One setting: its section (scope) and property.
/// </summary>
public sealed class Setting
{
    internal Setting(string scope, PropertyInfo property)
    {
        this.Scope = scope;
        this.Property = property;
    }

    public string Scope { get; }
    public PropertyInfo Property { get; }
    public string Name => this.Scope + "." + this.Property.Name;
    public bool ReadOnly => this.Property.SetMethod?.IsPublic != true;

    /// <summary>
    /// The current value; a value set is converted from its text to the property's type (lines for a list), and a
    /// value that does not convert throws.
    /// </summary>
    public object Value
    {
        get => this.Property.GetValue(null);
        set
        {
            if (this.ReadOnly)
                throw new InvalidOperationException($"The setting {this.Name} is read-only.");

            this.Property.SetValue(null, Convert(value, this.Property.PropertyType));
        }
    }

    /// <summary>
    /// What the page's script shows of the setting.
    /// </summary>
    public object ToModel()
    {
        var type = Nullable.GetUnderlyingType(this.Property.PropertyType) ?? this.Property.PropertyType;
        var value = this.Value;
        return new
        {
            name = this.Name,
            scope = this.Scope,
            property = this.Property.Name,
            type = type.IsEnum ? "enum" : type == typeof(bool) ? "bool" : type == typeof(string[]) ? "list" : type.Name.ToLowerInvariant(),
            values = type.IsEnum ? Enum.GetNames(type) : null,
            value = value is string[] list ? string.Join("\n", list) : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString(),
            readOnly = this.ReadOnly
        };
    }

    private static object Convert(object value, Type propertyType)
    {
        var text = value as string ?? (value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString());
        var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
        if (string.IsNullOrEmpty(text))
        {
            if (type == typeof(string) || type == typeof(string[]) || Nullable.GetUnderlyingType(propertyType) != null)
                return null;
            throw new FormatException("A value is required.");
        }

        if (type == typeof(string))
            return text;
        if (type == typeof(string[]))
            return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (type.IsEnum)
            return Enum.TryParse(type, text, true, out var e) && Enum.IsDefined(type, e) ? e : throw new FormatException($"\"{text}\" is not one of {string.Join(", ", Enum.GetNames(type))}.");

        try
        {
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text.Trim());
        }
        catch (Exception ex) when (ex is not FormatException)
        {
            throw new FormatException($"\"{text}\" is not a valid {type.Name}.", ex);
        }
    }
}
