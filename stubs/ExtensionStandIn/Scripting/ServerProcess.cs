// Stands in for the process and script running of the Scripting extension: a program, or a script written to a temporary
// file, run in the working directory of the server in context through that server's agent (the local server or a remote one).
using Privobex.Agents;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Rafts;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.IO;
using ApplicationId = Privobex.BuildMaster.ApplicationId;

namespace ExtensionStandIn.Scripting;

internal static class ServerProcess
{
    /// <summary>
    /// Runs <paramref name="fileName"/> in <paramref name="directory"/> (the working directory when not given) of the server in
    /// context, logging what it writes (its errors as errors) and an exit code other than 0 as an error.
    /// </summary>
    public static async Task RunAsync(Operation operation, IOperationExecutionContext context, string fileName, string arguments, string directory = null)
    {
        var agent = context.Agent ?? throw new ExecutionFailureException("There is no server in context.");
        var fileOps = await agent.GetServiceAsync<IFileOperationsExecuter>().ConfigureAwait(false);
        var processes = await agent.GetServiceAsync<IRemoteProcessExecuter>().ConfigureAwait(false);
        directory ??= context.WorkingDirectory;
        await fileOps.CreateDirectoryAsync(directory).ConfigureAwait(false);

        operation.LogDebug($"Running {fileName}{(string.IsNullOrEmpty(arguments) ? string.Empty : " " + arguments)} in {directory}...");
        using var process = processes.CreateProcess(new RemoteProcessStartInfo { FileName = fileName, Arguments = arguments, WorkingDirectory = directory });
        process.OutputDataReceived += (_, e) => operation.LogInformation(e.Data);
        process.ErrorDataReceived += (_, e) => operation.LogError(e.Data);
        var cancellationToken = context.ExecuterContext?.CancellationToken ?? default;
        try
        {
            await process.StartAsync(cancellationToken).ConfigureAwait(false);
            await process.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not ExecutionFailureException)
        {
            throw new ExecutionFailureException($"{fileName} could not be run on the server: {ex.Message}");
        }

        if (process.ExitCode != 0)
            operation.LogError($"{fileName} exited with code {process.ExitCode}.");
    }

    /// <summary>
    /// Writes <paramref name="scriptText"/> to a temporary file of the server in context and runs it by <paramref name="interpreter"/>
    /// (the file's path in place of {0} in <paramref name="interpreterArguments"/>); the file is deleted afterwards.
    /// </summary>
    public static async Task RunScriptAsync(Operation operation, IOperationExecutionContext context, string interpreter, string interpreterArguments, string scriptText, string extension)
    {
        var agent = context.Agent ?? throw new ExecutionFailureException("There is no server in context.");
        var fileOps = await agent.GetServiceAsync<IFileOperationsExecuter>().ConfigureAwait(false);
        var folder = PathEx.Combine(fileOps.DirectorySeparator, fileOps.TempPath, "_BMSCRIPTS");
        var path = PathEx.Combine(fileOps.DirectorySeparator, folder, Guid.NewGuid().ToString("N") + extension);
        await fileOps.CreateDirectoryAsync(folder).ConfigureAwait(false);
        // bash reads \r as part of a line: scripts written on Windows run as they would there
        using (var contents = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(scriptText.Replace("\r\n", "\n"))))
            await fileOps.WriteFileAsync(path, contents).ConfigureAwait(false);
        try
        {
            await RunAsync(operation, context, interpreter, string.Format(interpreterArguments, "\"" + path + "\"")).ConfigureAwait(false);
        }
        finally
        {
            await fileOps.DeleteFileAsync(path).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The text of the script asset <paramref name="name"/> (its extension may be left out) of the application in context,
    /// else of the global scripts.
    /// </summary>
    public static async Task<string> ReadScriptAssetAsync(IOperationExecutionContext context, string name, string extension)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ExecutionFailureException("No script was named.");
        if (!name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            name += extension;

        var applicationId = (ApplicationId)((IBuildMasterContext)context).ApplicationId;
        var script = await RaftItems.GetItemAsync(RaftItemType.Script, applicationId, name).ConfigureAwait(false);
        if (!script.Exists && applicationId.IsNotGlobal)
            script = await RaftItems.GetItemAsync(RaftItemType.Script, ApplicationId.Global, name).ConfigureAwait(false);
        if (!script.Exists)
            throw new ExecutionFailureException($"The script {name} was not found.");

        return script.Item.ReadAllText();
    }
}
