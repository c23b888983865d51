using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BuildMaster.Tests.Agents;

/// <summary>The agents' other ends that the tests start: the stand-in remote agent, and Debian's OpenSSH server.</summary>
internal static class AgentHosts
{
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Starts the stand-in agent (its DLL is beside the tests) and waits for <paramref name="readyLine"/>, when one is given.</summary>
    public static async Task<Process> StartStandInAsync(string readyLine, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AgentStandIn.dll"));
        foreach (var a in arguments)
            startInfo.ArgumentList.Add(a);
        var process = Process.Start(startInfo)!;
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        process.OutputDataReceived += (_, e) => { if (readyLine != null && e.Data?.StartsWith(readyLine) == true) ready.TrySetResult(); };
        process.ErrorDataReceived += (_, e) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (readyLine != null)
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(60));
        return process;
    }

    public static void Stop(Process process)
    {
        if (process is { HasExited: false })
            process.Kill(true);
        process?.Dispose();
    }

    /// <summary>
    /// Starts sshd on 127.0.0.1 with its own host key and configuration in <paramref name="folder"/>; logins are by the
    /// private key it returns, as the current user.
    /// </summary>
    public static async Task<(Process Sshd, int Port, string PrivateKey)> StartSshdAsync(string folder)
    {
        const string sshd = "/usr/sbin/sshd";
        if (!File.Exists(sshd))
            throw new InvalidOperationException("sshd is missing: apt-get install -y openssh-server");

        // sshd started by root wants its privilege separation folder
        if (Environment.UserName == "root")
            Directory.CreateDirectory("/run/sshd");
        foreach (var key in new[] { "host_key", "user_key" })
            await RunAsync("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", Path.Combine(folder, key));
        File.Copy(Path.Combine(folder, "user_key.pub"), Path.Combine(folder, "authorized_keys"));

        int port = FreePort();
        var config = Path.Combine(folder, "sshd_config");
        File.WriteAllLines(config, [
            $"Port {port}", "ListenAddress 127.0.0.1", $"HostKey {folder}/host_key", $"AuthorizedKeysFile {folder}/authorized_keys",
            $"PidFile {folder}/sshd.pid", "PasswordAuthentication no", "KbdInteractiveAuthentication no", "PubkeyAuthentication yes",
            "PermitRootLogin prohibit-password", "StrictModes no", "UsePAM no", "Subsystem sftp internal-sftp"
        ]);

        var process = Process.Start(new ProcessStartInfo(sshd, ["-D", "-e", "-f", config]) { RedirectStandardError = true })!;
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        for (int i = 0; i < 100; i++)
        {
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync(IPAddress.Loopback, port);
                return (process, port, File.ReadAllText(Path.Combine(folder, "user_key")));
            }
            catch (SocketException)
            {
                await Task.Delay(100);
            }
        }

        Stop(process);
        throw new InvalidOperationException("sshd did not start.");
    }

    private static async Task RunAsync(string fileName, params string[] arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments))!;
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{fileName} exited with code {process.ExitCode}.");
    }
}
