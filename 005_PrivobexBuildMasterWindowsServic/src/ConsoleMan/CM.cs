using System;
using System.Collections.Generic;

namespace ConsoleMan;

/// <summary>
/// A piece of console text with its own color; plain strings convert to an uncolored span.
/// </summary>
public readonly record struct TextSpan(string Text, ConsoleColor? Color = null)
{
    public static implicit operator TextSpan(string text) => new(text);
}

/// <summary>
/// Console output helpers: errors go to standard error in red, text spans keep their colors.
/// </summary>
public static class CM
{
    public static void WriteLine(string text) => Console.WriteLine(text);

    public static void WriteLine(ReadOnlySpan<TextSpan> spans)
    {
        foreach (var span in spans)
            Write(Console.Out, span);
        Console.WriteLine();
    }

    public static void WriteError(string message) => WriteErrorLine(message);

    /// <summary>
    /// Writes an error that concerns one option, prefixed with the option's name.
    /// </summary>
    public static void WriteError<TOption>(string message) where TOption : IConsoleNamed => WriteErrorLine($"{TOption.Name}: {message}");

    private static void WriteErrorLine(string message)
    {
        Write(Console.Error, new TextSpan(message, ConsoleColor.Red));
        Console.Error.WriteLine();
    }

    private static void Write(System.IO.TextWriter writer, TextSpan span)
    {
        // Colors are only set on a real console; redirected output gets the plain text.
        bool colored = span.Color.HasValue && !(writer == Console.Error ? Console.IsErrorRedirected : Console.IsOutputRedirected);
        if (colored)
            Console.ForegroundColor = span.Color.Value;
        writer.Write(span.Text);
        if (colored)
            Console.ResetColor();
    }

    internal static void WriteTable(IEnumerable<(string Name, string Description)> rows)
    {
        var list = new List<(string Name, string Description)>(rows);
        int width = 0;
        foreach (var r in list)
            width = Math.Max(width, r.Name.Length);
        foreach (var r in list)
            Console.WriteLine("  " + r.Name.PadRight(width + 2) + r.Description);
    }
}
