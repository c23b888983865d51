using System.Collections.Generic;
using System.Collections.Immutable;

namespace Privobex.ExecutionEngine.Parser.Processor;

/// <summary>
/// The result of compiling a script: its statement tree (null when there are errors), the errors
/// and warnings with their lines, and the "##AH:" header lines without that prefix.
/// </summary>
public sealed class ScriptProcessorOutput(ScopedStatementBlock script, ImmutableArray<ScriptErrorInfo> errors, IReadOnlyList<string> additionalHeaders)
{
    public ScopedStatementBlock Script { get; } = script;
    public ImmutableArray<ScriptErrorInfo> Errors { get; } = errors;
    public IReadOnlyList<string> AdditionalHeaders { get; } = additionalHeaders;
}
