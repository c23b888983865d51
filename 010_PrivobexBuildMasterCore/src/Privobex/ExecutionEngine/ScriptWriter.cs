using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Privobex.ExecutionEngine;

/// <summary>
/// Writes a statement tree as script text, one statement per line, indenting the body of each
/// block by four spaces.
/// </summary>
public sealed partial class ScriptWriter(TextWriter writer)
{
    private int indent;

    internal void WriteLine(string text) => writer.WriteLine(new string(' ', this.indent * 4) + text);

    internal void WriteBlock(ScopedStatementBlock block)
    {
        this.WriteLine("{");
        this.indent++;
        block.Write(this);
        this.indent--;
        this.WriteLine("}");
    }

    /// <summary>
    /// A word, number, path or lone variable expression is written bare; anything else in double
    /// quotes, with each unescaped quote inside escaped by a backtick.
    /// </summary>
    internal static string FormatValue(string value)
    {
        value ??= string.Empty;
        if (BareValueRegex().IsMatch(value) || IsWholeReference(value))
            return value;

        var sb = new StringBuilder("\"");
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] == '`' && i + 1 < value.Length)
                sb.Append(value, i++, 2);
            else if (value[i] == '"')
                sb.Append("`\"");
            else
                sb.Append(value[i]);
        }

        return sb.Append('"').ToString();
    }

    private static bool IsWholeReference(string value)
    {
        if (value.Length < 2 || value[0] is not ('$' or '@' or '%'))
            return false;

        int i = 1;
        if (value[i] == '(')
            return value[0] != '$' && SafeClose(value, i) == value.Length - 1;
        while (i < value.Length && RuntimeVariableName.IsNameChar(value[i]))
            i++;
        if (i == 1)
            return false;
        if (i == value.Length)
            return true;
        return value[i] == '(' && SafeClose(value, i) == value.Length - 1;
    }
    private static int SafeClose(string value, int open)
    {
        try
        {
            return Variables.ProcessedString.FindClose(value, open);
        }
        catch (FormatException)
        {
            return -1;
        }
    }

    [GeneratedRegex(@"^[A-Za-z0-9_.\-\\/]+$")]
    private static partial Regex BareValueRegex();
}
