/*
 * Runs this same executable as a child process in a restart loop and can keep an embedded
 * PostgreSQL instance running alongside it. On each pass, ExecuteAsync calls
 * EnsurePostgresMonitoring and then RunBuildMasterAsync. That picks a platform runner, which
 * starts the child built by GetBuildMasterProcess, forwards its output, and on cancellation asks
 * it to stop before killing it. Static fields carry state between passes: the child's stderr and
 * its exit code together request a database import, which the next child receives. Runs that end
 * quickly count as errors and bring growing delays before restarting.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Privobex.BuildMaster.Data.Embedded;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication;

internal sealed partial class SupervisorService : BackgroundService
{
    /// <summary>
    /// Set by HandleErrorLine from the child's stderr. GetBuildMasterProcess uses it and clears it
    /// only when importDatabaseRequested is also true.
    /// </summary>
    private static string? importDatabaseFile;
    private static bool importDatabaseRequested;
    /// <summary>
    /// Kept so that EnsurePostgresMonitoring starts a new monitor loop only when none is running.
    /// </summary>
    private static Task? monitorPostgresTask;

    /// <summary>The --mode that the supervisor was started with; its child runs in it.</summary>
    internal static string Mode = "both";

    private static async Task<ServiceState> RunBuildMasterAsync(CancellationToken stoppingToken)
    {
        var startTime = DateTime.UtcNow;
        
        bool exitRequested;
        if (OperatingSystem.IsWindows())
            exitRequested = await RunBuildMasterWindowsAsync(stoppingToken);
        else if (OperatingSystem.IsLinux())
            exitRequested = await RunProGetLinuxAsync(stoppingToken);
        else
            throw new PlatformNotSupportedException();

        // Exit takes priority over timing. Otherwise a child that exits after 12 seconds is
        // reported as Error, and one that runs 30 seconds or longer is OK.
        if (exitRequested)
            return ServiceState.Exit;
        else if (DateTime.UtcNow - startTime < new TimeSpan(0, 0, 30))
            return ServiceState.Error;

        return ServiceState.OK;
    }

    [SupportedOSPlatform("windows")]
    private static async Task<bool> RunBuildMasterWindowsAsync(CancellationToken stoppingToken)
    {
        // The child receives the client handle through --controlPipe, and writing a byte to this
        // outbound pipe is how a stop is requested on Windows.
        using var pipeServer = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
        using var process = GetBuildMasterProcess();

        process.StartInfo.ArgumentList.Add("--controlPipe=" + pipeServer.GetClientHandleAsString());

        process.Start();

        // Releases the parent's copy of the client handle once the child has inherited it, so that
        // only the child holds the pipe's read end.
        pipeServer.DisposeLocalCopyOfClientHandle();
        
        try
        {
            await process.SafeWaitForExitAsync(Console.WriteLine, HandleErrorLine, stoppingToken);
            // Exit code 230681829 marks a requested database import, and any other code clears the
            // request.
            importDatabaseRequested = process.ExitCode == 230681829;
        }
        catch (OperationCanceledException)
        {
            importDatabaseRequested = false;
            
            // Sends the stop byte and allows 5 seconds for a clean exit. Any exception during that
            // wait, including the timeout, leads to Kill.
            pipeServer.WriteByte(0x45);
            pipeServer.Flush();

            try
            {
                using var timeout = new CancellationTokenSource(5000);
                await process.SafeWaitForExitAsync(Console.WriteLine, HandleErrorLine, timeout.Token);
            }
            catch
            {
                process.Kill();
            }
            // Returning true means the stop came from the service token, so RunBuildMasterAsync
            // reports Exit and ExecuteAsync leaves its loop.
            return true;
        }
        return false;
    }

    [LibraryImport("libc", EntryPoint = "kill", SetLastError = true)]
    [SupportedOSPlatform("linux")]
    private static partial int Kill(int pid, int sig);

    [SupportedOSPlatform("linux")]
    private static async Task<bool> RunProGetLinuxAsync(CancellationToken stoppingToken)
    {
        using var process = GetBuildMasterProcess();
        process.Start();

        try
        {
            await process.SafeWaitForExitAsync(Console.WriteLine, HandleErrorLine, stoppingToken);
            importDatabaseRequested = process.ExitCode == 230681829;
        }
        catch (OperationCanceledException)
        {
            importDatabaseRequested = false;

            // Sends SIGTERM through libc kill. A nonzero result means the signal was not sent, so
            // the process is killed at once instead of waiting.
            if (Kill(process.Id, 15 /* SIGTERM */) == 0)
            {
                try
                {
                    using var timeout = new CancellationTokenSource(5000);
                    await process.SafeWaitForExitAsync(Console.WriteLine, HandleErrorLine, timeout.Token);
                }
                catch
                {
                    process.Kill();
                }
            }
            else
            {
                process.Kill();
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Relaunches the current executable with "run --unsupervised", passing on the mode and this
    /// supervisor's process id.
    /// </summary>
    private static Process GetBuildMasterProcess()
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = Environment.ProcessPath!,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            UseShellExecute = false
        };

        startInfo.ArgumentList.Add("run");
        startInfo.ArgumentList.Add("--unsupervised");
        startInfo.ArgumentList.Add("--mode=" + Mode);
        startInfo.ArgumentList.Add("--supervisorPid=" + Environment.ProcessId);

        // The import file goes to one child only. Clearing both fields makes later restarts start
        // without it.
        if (importDatabaseRequested && !string.IsNullOrWhiteSpace(importDatabaseFile))
        {
            startInfo.ArgumentList.Add("--databaseImportFile=" + importDatabaseFile);
            importDatabaseFile = null;
            importDatabaseRequested = false;
        }

        return new Process { StartInfo = startInfo };
    }

    private static void EnsurePostgresMonitoring(CancellationToken stoppingToken)
    {
        if (!SharedConfig.PostgresEnabled)
            return;

        if (!EmbeddedDatabaseMan.IsConfigured)
            return;

        // Starts the loop if it never ran or its task has finished, for example after it was
        // cancelled.
        if (monitorPostgresTask is null || monitorPostgresTask.IsCompleted)
            monitorPostgresTask = Task.Run(() => MonitorPostgresAsync(stoppingToken), stoppingToken);
    }

    private enum ServiceState
    {
        OK,
        Error,
        Exit
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        int stopCount = 0;

        while (!stoppingToken.IsCancellationRequested)
        {
            EnsurePostgresMonitoring(stoppingToken);

            var status = await RunBuildMasterAsync(stoppingToken);

            if (status == ServiceState.Exit)
            {
                break;
            }
            else if (status == ServiceState.Error)
            {
                // if we continue to get errors, start to delay to prevent quick restarting
                if (++stopCount > 1)
                {
                    // The first error restarts immediately. After that, the 2nd to 5th consecutive
                    // errors wait 5 seconds, the 6th to 10th wait 15 seconds, and later ones wait
                    // 30 seconds. Only an OK run resets the count.
                    var delay = stopCount switch
                    {
                        <= 5 => 5000,
                        <= 10 => 15000,
                        _ => 30000
                    };
                    await Task.Delay(delay, stoppingToken);
                }
            }
            else if (status == ServiceState.OK)
            {
                stopCount = 0;
            }
        }

        try
        {
            // After the loop, stops the embedded database if it is configured and running.
            // Failures are logged rather than rethrown.
            if (EmbeddedDatabaseMan.IsConfigured && await EmbeddedDatabaseMan.GetDatabaseStatusAsync() == EmbeddedDatabaseStatus.Running)
            {
                await EmbeddedDatabaseMan.StopDatabaseAsync();
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Unable to shut down PostgreSQL: {ex}");
        }
    }

    internal static async Task MonitorPostgresAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Keeps trying to start the database while it is not running. It waits 5
                    // seconds after a failed start and 30 seconds after a successful one before
                    // checking the status again.
                    while (!stoppingToken.IsCancellationRequested && await EmbeddedDatabaseMan.GetDatabaseStatusAsync() != EmbeddedDatabaseStatus.Running)
                    {
                        var output = await EmbeddedDatabaseMan.StartDatabaseAsync();
                        if (output.ExitCode != 0)
                        {
                            Logger.Error("Unable to start PostgreSQL: " + string.Join(Environment.NewLine, output.Lines.Select(l => l.Text)));
                            await Task.Delay(5000, stoppingToken);
                        }
                        else
                        {
                            await Task.Delay(30000, stoppingToken);
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Errors other than cancellation are logged and the loop continues.
                    // Cancellation exits through the outer catch, which ends the task quietly.
                    Logger.Error($"Unhandled exception monitoring PostgreSQL: {ex}");
                }

                // Once the database is running, its status is checked again every 30 seconds.
                await Task.Delay(30000, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static void HandleErrorLine(string s)
    {
        // Stderr lines that carry an import file name are remembered and not echoed. Every other
        // line goes to the console's error stream.
        if (RestartMan.TryExtractImportFileName(s, out var filename))
            importDatabaseFile = filename;
        else
            Console.Error.WriteLine(s);
    }
}
