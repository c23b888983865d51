using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ConsoleMan;

/// <summary>
/// The options that were parsed for the command being run, looked up by option type.
/// </summary>
public sealed class CommandContext
{
    private readonly IReadOnlyDictionary<Type, string> values;
    private readonly IReadOnlySet<Type> flags;

    internal CommandContext(IReadOnlyDictionary<Type, string> values, IReadOnlySet<Type> flags)
    {
        this.values = values;
        this.flags = flags;
    }

    /// <summary>
    /// Returns the option's value; required options and options with a default always have one.
    /// </summary>
    public string GetOption<TOption>() where TOption : IConsoleOption
    {
        return this.values.TryGetValue(typeof(TOption), out var value) ? value : throw new InvalidOperationException($"Option {TOption.Name} was not specified.");
    }

    public string GetOptionOrDefault<TOption>() where TOption : IConsoleOption => this.values.GetValueOrDefault(typeof(TOption));

    /// <summary>
    /// Converts the option's value to <typeparamref name="TValue"/>; false when it is missing or
    /// does not convert.
    /// </summary>
    public bool TryGetOption<TOption, TValue>(out TValue value) where TOption : IConsoleOption
    {
        value = default;
        if (!this.values.TryGetValue(typeof(TOption), out var text))
            return false;

        try
        {
            value = (TValue)TypeDescriptor.GetConverter(typeof(TValue)).ConvertFromInvariantString(text);
            return true;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException)
        {
            return false;
        }
    }

    public TEnum GetEnumValue<TOption, TEnum>() where TOption : IConsoleEnumOption<TEnum> where TEnum : struct, Enum
    {
        var text = this.GetOption<TOption>();
        if (Enum.TryParse<TEnum>(text, true, out var value) && Enum.IsDefined(value))
            return value;

        throw new ArgumentException($"{TOption.Name}: \"{text}\" is not one of: {string.Join(", ", Enum.GetNames<TEnum>())}.");
    }

    public bool HasFlag<TFlag>() where TFlag : IConsoleFlagOption => this.flags.Contains(typeof(TFlag));
}
