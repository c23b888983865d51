using System;
using System.Diagnostics;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    /// <summary>Restarts the Windows server it runs on; agents run it for BuildMaster when a script asks for a restart.</summary>
    public static class WindowsServerRestarter
    {
        /// <summary>
        /// Schedules a restart of this machine in <paramref name="gracePeriodSeconds"/>, showing
        /// <paramref name="message"/> to signed-in users. Null when the restart was scheduled; otherwise why not.
        /// </summary>
        public static string InitiateShutdown(string message, int gracePeriodSeconds)
        {
            if (!OperatingSystem.IsWindows())
                return "Restarting is only supported on Windows.";

            var startInfo = new ProcessStartInfo(Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\shutdown.exe"))
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            // A planned restart (reason "application: maintenance").
            foreach (var arg in new[] { "/r", "/t", Math.Clamp(gracePeriodSeconds, 0, 315360000).ToString(), "/d", "p:4:1", "/c", message ?? string.Empty })
                startInfo.ArgumentList.Add(arg);

            try
            {
                using var process = Process.Start(startInfo);
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0 ? null : (string.IsNullOrWhiteSpace(error) ? $"shutdown.exe exited with code {process.ExitCode}." : error.Trim());
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                return ex.Message;
            }
        }
    }
}
