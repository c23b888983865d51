using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Privobex.ExecutionEngine.Parser.Processor;

namespace Privobex.ExecutionEngine.Parser;

/// <summary>
/// Compiles plan text into its statement tree, collecting every error with its line.
/// </summary>
public static class Compiler
{
    public static ScriptProcessorOutput Compile(Stream stream)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, leaveOpen: true);
        return CompileText(reader.ReadToEnd());
    }

    /// <summary>
    /// Further checks of a parsed script (set by the host); their findings are added to the compile's errors.
    /// </summary>
    public static Func<ScopedStatementBlock, IEnumerable<ScriptErrorInfo>> Validator { get; set; }

    public static ScriptProcessorOutput CompileText(string text)
    {
        var output = new ScriptParser(text ?? string.Empty).Parse();
        if (Validator == null || output.Script == null)
            return output;

        return new ScriptProcessorOutput(output.Script, output.Errors.AddRange(Validator(output.Script)), output.AdditionalHeaders);
    }
}
