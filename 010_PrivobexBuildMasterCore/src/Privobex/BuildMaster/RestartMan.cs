using System;
using System.Linq;
using System.Threading;

namespace Privobex.BuildMaster;

/// <summary>
/// Restarts the server process. The process run by the supervisor (run --unsupervised
/// --supervisorPid=…) stops its host when <see cref="RestartToken"/> is cancelled and exits; the
/// supervisor then starts it again. A restart for a database import exits with
/// <see cref="ImportExitCode"/> after writing the file name as a marked line on standard error,
/// which the supervisor picks up and passes to the next run as --databaseImportFile.
/// </summary>
public static class RestartMan
{
    public const int ImportExitCode = 230681829;
    private const string ImportFileMarker = "##BuildMaster:ImportDatabaseFile=";
    private static readonly CancellationTokenSource restart = new();

    public static CancellationToken RestartToken => restart.Token;

    /// <summary>True when a supervisor process started this one and will start it again.</summary>
    public static bool IsSupervisorAvailable => Environment.GetCommandLineArgs().Any(a => a.StartsWith("--supervisorPid=", StringComparison.OrdinalIgnoreCase));

    /// <summary>True when the service and the web application run in this one process.</summary>
    public static bool SingleProcessMode => !Environment.GetCommandLineArgs().Any(a =>
        a.Equals("--mode=serviceonly", StringComparison.OrdinalIgnoreCase) || a.Equals("--mode=webonly", StringComparison.OrdinalIgnoreCase)
        || a.Equals("serviceonly", StringComparison.OrdinalIgnoreCase) || a.Equals("webonly", StringComparison.OrdinalIgnoreCase));

    public static void RestartProcess() => restart.Cancel();

    public static void RestartProcessAndBeginImport(string fileName)
    {
        Console.Error.WriteLine(ImportFileMarker + fileName);
        Environment.ExitCode = ImportExitCode;
        restart.Cancel();
    }

    public static bool TryExtractImportFileName(string line, out string fileName)
    {
        fileName = line?.StartsWith(ImportFileMarker, StringComparison.Ordinal) == true ? line[ImportFileMarker.Length..].Trim() : null;
        return !string.IsNullOrEmpty(fileName);
    }
}
