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

    public static ScriptProcessorOutput CompileText(string text) => new ScriptParser(text ?? string.Empty).Parse();
}
