/*
 * Copies values into and out of an operation by reflection over its public instance properties.
 * SetPropertiesAsync runs before the operation. For each writable property not marked as output,
 * it finds an argument by script name, or falls back to the first positional argument for the
 * class's default property. It then evaluates variables unless expansion is disabled, converts the
 * result to the property's type and sets it. ReadOutputs runs afterwards and stores each requested
 * property, converted by ToRuntimeValue, into its named variable. Conversion failures and missing
 * required arguments become ExecutionFailureException.
 */
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Security;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Mapping;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions.PlanExecuter;

/// <summary>
/// Moves values between an action statement and its operation: the statement's arguments (evaluated in the
/// run's context) into the operation's properties before it runs, its output properties into the script's
/// variables after. A property is named in script by its script aliases, else by its name; the first
/// positional argument goes to the class's default property.
/// </summary>
internal static class ScriptPropertyMapper
{
    public static async Task SetPropertiesAsync(Operation operation, ActionStatement statement, BuildMasterExecutionContext bmContext, IExecuterContext context)
    {
        var type = operation.GetType();
        // Null when the class has no DefaultProperty attribute, and then no property matches, so
        // the positional argument goes unused.
        var defaultProperty = type.GetCustomAttribute<DefaultPropertyAttribute>()?.Name;
        // Only the first positional argument is read.
        var positional = statement.PositionalArguments.FirstOrDefault();
        var evaluationContext = new ExecutionVariableEvaluationContext(bmContext);

        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Output properties are skipped even when writable; ReadOutputs reads them after the
            // run.
            if (!property.CanWrite || property.IsDefined(typeof(OutputAttribute)))
                continue;

            string text = null;
            var names = GetScriptNames(property);
            // Names are tried in order and the first one present in Arguments sets text; for
            // example, with aliases ["From", "Source"] an argument Source=x gives "x". The
            // positional argument applies only when no name matched.
            if (!names.Any(n => statement.Arguments.TryGetValue(n, out text)) && positional != null && string.Equals(property.Name, defaultProperty, StringComparison.OrdinalIgnoreCase))
                text = positional;

            if (text == null)
            {
                if (property.IsDefined(typeof(RequiredAttribute)))
                    throw new ExecutionFailureException($"Missing required argument \"{names[0]}\" of {statement.ActionName}.");
                continue;
            }

            // With DisableVariableExpansion the raw text is passed through, so variable
            // expressions reach the operation unevaluated.
            var value = property.IsDefined(typeof(DisableVariableExpansionAttribute))
                ? new RuntimeValue(text)
                : await ProcessedString.Parse(text).EvaluateValueAsync(evaluationContext);

            try
            {
                // Only these exception kinds are reported as an invalid argument; any other
                // exception propagates unchanged.
                property.SetValue(operation, ToPropertyValue(value, property.PropertyType));
            }
            catch (Exception ex) when (ex is FormatException or ArgumentException or NotSupportedException or InvalidCastException)
            {
                throw new ExecutionFailureException($"Invalid value for argument \"{names[0]}\" of {statement.ActionName}: {value}");
            }
        }
    }

    public static void ReadOutputs(Operation operation, IReadOnlyDictionary<string, RuntimeVariableName> outArguments, IExecuterContext context)
    {
        if (outArguments == null || outArguments.Count == 0)
            return;

        // Unlike input mapping, any readable property can be read back, whether or not it is
        // marked as output.
        var properties = operation.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead).ToList();
        foreach (var (name, variable) in outArguments)
        {
            // Names match aliases case-insensitively; an unknown name throws, and any variables
            // already set by earlier entries keep their values.
            var property = properties.FirstOrDefault(p => GetScriptNames(p).Contains(name, StringComparer.OrdinalIgnoreCase))
                ?? throw new ExecutionFailureException($"{operation.GetType().Name} has no output named \"{name}\".");

            context.SetVariableValue(variable, ToRuntimeValue(property.GetValue(operation)));
        }
    }

    private static string[] GetScriptNames(PropertyInfo property)
    {
        var aliases = property.GetCustomAttributes<ScriptAliasAttribute>().Select(a => a.Alias).ToArray();
        // Aliases replace the property name entirely, so a property that has an alias cannot be
        // addressed by its own name.
        return aliases.Length > 0 ? aliases : [property.Name];
    }

    private static object ToPropertyValue(RuntimeValue value, Type type)
    {
        if (type == typeof(string))
            return value.AsString();
        // This check comes before the map and vector cases, so properties typed RuntimeValue or
        // object receive the value untouched.
        if (type.IsAssignableFrom(typeof(RuntimeValue)))
            return value;
        if (type == typeof(SecureString))
            return value.AsString().CreateSecureString();

        // A map converts only to a property type that a case-insensitive Dictionary<string,
        // RuntimeValue> or Dictionary<string, string> can be assigned to; anything else is
        // reported as an invalid value.
        if (value.ValueType == RuntimeValueType.Map)
        {
            var map = value.AsDictionary();
            if (type.IsAssignableFrom(typeof(Dictionary<string, RuntimeValue>)))
                return new Dictionary<string, RuntimeValue>(map, StringComparer.OrdinalIgnoreCase);
            if (type.IsAssignableFrom(typeof(Dictionary<string, string>)))
                return map.ToDictionary(p => p.Key, p => p.Value?.AsString(), StringComparer.OrdinalIgnoreCase);
            throw new InvalidCastException();
        }
        // A collection property type takes this path even when the value is a scalar, and the
        // items then come from AsEnumerable.
        if (value.ValueType == RuntimeValueType.Vector || (type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type)))
        {
            var items = value.AsEnumerable();
            if (type.IsAssignableFrom(typeof(RuntimeValue[])))
                return items.ToArray();
            if (type.IsAssignableFrom(typeof(string[])))
                return items.Select(i => i.AsString()).ToArray();
            throw new InvalidCastException();
        }

        var text = value.AsString();
        var underlying = Nullable.GetUnderlyingType(type);
        // Empty text gives null for reference and nullable types and the default for other value
        // types, such as 0 for int, rather than a conversion error.
        if (string.IsNullOrEmpty(text))
            return underlying != null || !type.IsValueType ? null : Activator.CreateInstance(type);

        // Conversion uses the invariant culture, so "1.5" becomes 1.5 for a double whatever the
        // machine's locale.
        return TypeDescriptor.GetConverter(underlying ?? type).ConvertFromInvariantString(text);
    }

    /// <summary>
    /// Null becomes an empty string and a bool becomes lowercase "true" or "false". Strings and
    /// dictionaries are matched before IEnumerable, so a string is not split into a vector and a
    /// dictionary becomes a map.
    /// </summary>
    private static RuntimeValue ToRuntimeValue(object value) => value switch
    {
        null => new RuntimeValue(string.Empty),
        RuntimeValue r => r,
        string s => new RuntimeValue(s),
        SecureString s => new RuntimeValue(AH.Unprotect(s)),
        bool b => new RuntimeValue(b ? "true" : "false"),
        IDictionary d => new RuntimeValue(d.Keys.Cast<object>().ToDictionary(k => k.ToString(), k => ToRuntimeValue(d[k]))),
        IEnumerable e => new RuntimeValue(e.Cast<object>().Select(ToRuntimeValue).ToList()),
        IFormattable f => new RuntimeValue(f.ToString(null, CultureInfo.InvariantCulture)),
        _ => new RuntimeValue(value.ToString())
    };
}
