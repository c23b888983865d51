// Stands in for the PrivobexCore extension's way of running tools (dotnet, python3, npm, mvn) for its operations: the program is started on
// the execution's server through the execution context's agent, each line it writes logged, and its exit code returned.
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensions.Credentials;
using Privobex.Extensions.PackageSources;
using Privobex.IO;

namespace Privobex.Extensions.Operations;

internal static class BuildToolRunner
{
    /// <summary>The file operations of the server in context.</summary>
    public static IFileOperationsExecuter GetFileOperations(IOperationExecutionContext context)
        => (context.Agent ?? throw new ExecutionFailureException("There is no server in context.")).GetService<IFileOperationsExecuter>();

    /// <summary>
    /// Runs <paramref name="fileName"/> on the server in context (in <paramref name="directory"/> when given), logging what it writes
    /// (standard error as warnings); its exit code. A program that cannot be started fails the operation with the reason.
    /// </summary>
    public static async Task<int> RunAsync(Operation operation, IOperationExecutionContext context, string fileName, string arguments, string directory = null)
    {
        var processes = await (context.Agent ?? throw new ExecutionFailureException("There is no server in context.")).GetServiceAsync<IRemoteProcessExecuter>().ConfigureAwait(false)
            ?? throw new ExecutionFailureException("The server's agent does not run processes.");
        operation.LogDebug($"Running {fileName} {arguments}");
        using var process = processes.CreateProcess(new RemoteProcessStartInfo { FileName = fileName, Arguments = arguments, WorkingDirectory = directory });
        process.OutputDataReceived += (_, e) => operation.LogInformation(e.Data);
        process.ErrorDataReceived += (_, e) => operation.LogWarning(e.Data);
        var cancellationToken = context.ExecuterContext?.CancellationToken ?? default;
        try
        {
            await process.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not ExecutionFailureException)
        {
            throw new ExecutionFailureException($"{fileName} could not be run on the server (is it installed there?): {ex.Message}");
        }
        await process.WaitAsync(cancellationToken).ConfigureAwait(false);
        return process.ExitCode ?? -1;
    }

    /// <summary>Runs the program and fails the operation when it exits with another code than 0.</summary>
    public static async Task RunOrFailAsync(Operation operation, IOperationExecutionContext context, string fileName, string arguments, string directory = null)
    {
        int exitCode = await RunAsync(operation, context, fileName, arguments, directory).ConfigureAwait(false);
        if (exitCode != 0)
            throw new ExecutionFailureException($"{fileName} exited with code {exitCode}.");
    }

    /// <summary>The argument quoted for a command line, where it has to be.</summary>
    public static string Quote(string argument)
        => string.IsNullOrEmpty(argument) ? "\"\"" : argument.IndexOfAny([' ', '"', '\t', ';']) < 0 ? argument : "\"" + argument.Replace("\"", "\\\"") + "\"";

    /// <summary>A new directory's path under the server's temporary directory.</summary>
    public static string GetTempDirectory(IFileOperationsExecuter fileOps, string prefix)
        => PathEx.Combine(fileOps.DirectorySeparator, fileOps.TempPath, prefix + Guid.NewGuid().ToString("N")[..12]);

    /// <summary>The text of a file of the server (UTF-8 unless a byte order mark tells otherwise).</summary>
    public static async Task<string> ReadTextAsync(IFileOperationsExecuter fileOps, string path)
    {
        using var reader = new StreamReader(new MemoryStream(await fileOps.ReadFileBytesAsync(path).ConfigureAwait(false)), PrivobexLib.UTF8Encoding, true);
        return await reader.ReadToEndAsync().ConfigureAwait(false);
    }

    public static async Task WriteTextAsync(IFileOperationsExecuter fileOps, string path, string text)
    {
        await fileOps.CreateDirectoryAsync(PathEx.GetDirectoryName(path)).ConfigureAwait(false);
        using var contents = new MemoryStream(PrivobexLib.UTF8Encoding.GetBytes(text));
        await fileOps.WriteFileAsync(path, contents).ConfigureAwait(false);
    }

    /// <summary>Every file under <paramref name="directory"/> on the server whose name ends with one of the extensions, outside bin and obj directories.</summary>
    public static async Task<List<string>> FindFilesAsync(IFileOperationsExecuter fileOps, string directory, params string[] extensions)
    {
        var files = new List<string>();
        IList<SlimFileSystemInfo> entries;
        try
        {
            entries = await fileOps.GetFileSystemInfosAsync(directory).ConfigureAwait(false);
        }
        catch (DirectoryNotFoundException)
        {
            return files;
        }

        foreach (var entry in entries.OrderBy(e => e.Name, StringComparer.Ordinal))
        {
            if (entry is SlimFileInfo && extensions.Any(x => entry.Name.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
                files.Add(entry.FullName);
            else if (entry is SlimDirectoryInfo && entry.Name is not ("bin" or "obj" or ".git" or "node_modules"))
                files.AddRange(await FindFilesAsync(fileOps, entry.FullName, extensions).ConfigureAwait(false));
        }

        return files;
    }

    /// <summary>
    /// The feed of a package source that an operation names (a package source's id, as the script templates write it, a feed URL or a
    /// folder), with the key its credentials hold; the source itself when it is a package source of the context.
    /// </summary>
    public static async Task<(string Feed, string ApiKey, IPackageSource Source)> ResolvePackageSourceAsync(IBuildMasterContext context, string sourceId)
    {
        var credentialContext = new CredentialResolutionContext(context.ApplicationId, context.EnvironmentId);
        var source = await AhPackages.GetPackageSourceAsync(new PackageSourceId(sourceId), credentialContext, context.CancellationToken).ConfigureAwait(false);
        if (source == null)
            return (sourceId, null, null);

        var feed = (source as NuGetPackageSource)?.FeedUrl ?? (source as UniversalPackageSource)?.FeedUrl ?? source.SourceId.ToString();
        var apiKey = ((source as SecureResource)?.GetCredentials(credentialContext)) switch
        {
            TokenCredentials t => AH.Unprotect(t.Token),
            UsernamePasswordCredentials u => AH.Unprotect(u.Password),
            _ => null
        };
        return (feed, apiKey, source);
    }

    /// <summary>Records the tests that an operation ran as the execution's unit test results, under the group's name.</summary>
    public static async Task RecordTestResultsAsync(Operation operation, IOperationExecutionContext context, string groupName, IEnumerable<TestResult> results)
    {
        var executionId = ((IBuildMasterContext)context).ExecutionId ?? throw new ExecutionFailureException("Test results are recorded only in an execution.");
        int passed = 0, failed = 0, other = 0;
        foreach (var result in results)
        {
            await DB.BuildTestResults_RecordTestResultAsync(executionId, groupName, result.Name, result.StatusCode, result.Text, result.Started, result.Ended).ConfigureAwait(false);
            if (result.StatusCode == "P")
                passed++;
            else if (result.StatusCode == "F")
                failed++;
            else
                other++;
        }

        operation.LogInformation($"Recorded {groupName} test results: {passed} passed, {failed} failed{(other > 0 ? $", {other} inconclusive" : string.Empty)}.");
        if (failed > 0)
            throw new ExecutionFailureException($"{failed} test(s) failed.");
    }
}

/// <summary>A test's result as the test operations record it: P passed, F failed, I inconclusive; dates in UTC.</summary>
internal sealed record TestResult(string Name, string StatusCode, string Text, DateTime Started, DateTime Ended);

