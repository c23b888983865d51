using System.Collections.Generic;

namespace Privobex.BuildMaster.Data.Embedded;

/// <summary>
/// What a finished process wrote, line by line, and its exit code.
/// </summary>
public sealed class ProcessOutput
{
    public ProcessOutput(int exitCode, IReadOnlyList<ProcessOutputLine> lines)
    {
        this.ExitCode = exitCode;
        this.Lines = lines;
    }

    public int ExitCode { get; }
    public IReadOnlyList<ProcessOutputLine> Lines { get; }
}

public sealed record ProcessOutputLine(string Text, bool IsError);

public enum EmbeddedDatabaseStatus
{
    Stopped,
    Running
}

/// <summary>
/// The outcome of creating the embedded cluster: the initdb output and, on success, a connection
/// string to the cluster's default database.
/// </summary>
public sealed record EmbeddedDatabaseInitializationResult(bool Succeeded, ProcessOutput ProcessOutput, string ConnectionString);
