using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;

namespace Privobex.BuildMaster.Data.Embedded;

/// <summary>
/// The "embedded" database: a PostgreSQL cluster that the program creates and runs itself in the
/// Database folder of its data folder, with the initdb/pg_ctl/pg_dump/pg_restore of the installed
/// PostgreSQL (found on PATH or under /usr/lib/postgresql/*/bin). PostgreSQL refuses to run as
/// root, so a root process runs the server binaries as the postgres user, which owns the cluster.
/// </summary>
public static class EmbeddedDatabaseMan
{
    private const string ServiceUser = "postgres";

    public static string DataDirectory => Path.Combine(SharedConfig.DataDirectory, "Database");

    public static bool IsConfigured => File.Exists(Path.Combine(DataDirectory, "PG_VERSION"));

    /// <summary>
    /// Creates the cluster: a random password for the postgres user, listening only on 127.0.0.1
    /// on a free port, with the logging collector writing to the cluster's log folder.
    /// </summary>
    public static async Task<EmbeddedDatabaseInitializationResult> InitializeDatabaseAsync(CancellationToken cancellationToken = default)
    {
        var dataDir = DataDirectory;
        Directory.CreateDirectory(dataDir);
        await GiveToServiceUserAsync(dataDir, cancellationToken);

        var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // initdb reads the password from a file that only the cluster's owner can read, removed at once.
        var passwordFile = dataDir + ".pwfile";
        ProcessOutput output;
        try
        {
            var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite };
            using (var writer = new StreamWriter(passwordFile, options))
                writer.Write(password + "\n");
            await GiveToServiceUserAsync(passwordFile, cancellationToken);
            output = await RunServerToolAsync("initdb", ["-D", dataDir, "-U", "postgres", "-A", "scram-sha-256", "-E", "UTF8", "--pwfile=" + passwordFile], cancellationToken);
        }
        finally
        {
            File.Delete(passwordFile);
        }

        if (output.ExitCode != 0)
            return new(false, output, null);

        int port = GetFreePort();
        File.AppendAllText(Path.Combine(dataDir, "postgresql.conf"),
            $"""

            listen_addresses = '127.0.0.1'
            port = {port}
            unix_socket_directories = ''
            logging_collector = on
            log_directory = 'log'

            """);

        var csb = new NpgsqlConnectionStringBuilder { Host = "127.0.0.1", Port = port, Username = "postgres", Password = password, Database = "postgres" };
        return new(true, output, csb.ToString());
    }

    public static Task<ProcessOutput> StartDatabaseAsync(CancellationToken cancellationToken = default)
    {
        return RunServerToolAsync("pg_ctl", ["-D", DataDirectory, "-l", Path.Combine(DataDirectory, "startup.log"), "-w", "-t", "60", "start"], cancellationToken);
    }

    public static Task<ProcessOutput> StopDatabaseAsync(CancellationToken cancellationToken = default)
    {
        return RunServerToolAsync("pg_ctl", ["-D", DataDirectory, "-w", "-m", "fast", "stop"], cancellationToken);
    }

    public static async Task<EmbeddedDatabaseStatus> GetDatabaseStatusAsync(CancellationToken cancellationToken = default)
    {
        if (!IsConfigured)
            return EmbeddedDatabaseStatus.Stopped;

        var output = await RunServerToolAsync("pg_ctl", ["-D", DataDirectory, "status"], cancellationToken);
        return output.ExitCode == 0 ? EmbeddedDatabaseStatus.Running : EmbeddedDatabaseStatus.Stopped;
    }

    /// <summary>
    /// Creates the buildmaster database on the server that <paramref name="connectionString"/> reaches.
    /// </summary>
    public static async Task CreateBuildMasterDatabaseAsync(string connectionString, CancellationToken cancellationToken = default)
    {
        await using var conn = new NpgsqlConnection(connectionString);
        await conn.OpenAsync(cancellationToken);
        await using var cmd = new NpgsqlCommand("CREATE DATABASE buildmaster ENCODING 'UTF8'", conn);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Runs the schema updater on SqlScriptsPostgres.zip beside the program.
    /// </summary>
    public static async Task<ProcessOutput> ExecuteChangeScriptsAsync(string connectionString)
    {
        using var output = new StringWriter();
        using var error = new StringWriter();
        int exitCode = await Privobex.DbUpdater.ConsoleHost.RunAsync(["update", Path.Combine(AppContext.BaseDirectory, "SqlScriptsPostgres.zip"), "--platform=pgsql", "--connection-string=" + connectionString], output, error);
        return new(exitCode, [.. Lines(output, false), .. Lines(error, true)]);

        static IEnumerable<ProcessOutputLine> Lines(StringWriter w, bool isError) =>
            w.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => new ProcessOutputLine(l.TrimEnd('\r'), isError));
    }

    /// <summary>
    /// Writes a pg_dump archive of the configured database to <paramref name="output"/>; returns
    /// pg_dump's exit code.
    /// </summary>
    public static async Task<int> BackupDatabaseAsync(Stream output, Action<string> log, CancellationToken cancellationToken = default)
    {
        var (args, env) = ClientArguments(SharedConfig.PostgresConnectionString);
        using var process = Start(FindTool("pg_dump"), ["-Fc", "--no-owner", .. args], env);
        var errors = PumpLinesAsync(process.StandardError, log);
        await process.StandardOutput.BaseStream.CopyToAsync(output, cancellationToken);
        await errors;
        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode;
    }

    /// <summary>
    /// Restores a pg_dump archive over the configured database (its objects are dropped first);
    /// returns pg_restore's exit code.
    /// </summary>
    public static async Task<int> RestoreDatabaseAsync(string fileName, Action<string> log, Action<string> logError, CancellationToken cancellationToken = default)
    {
        var (args, env) = ClientArguments(SharedConfig.PostgresConnectionString);
        using var process = Start(FindTool("pg_restore"), ["--clean", "--if-exists", "--no-owner", "--single-transaction", .. args, fileName], env);
        await Task.WhenAll(PumpLinesAsync(process.StandardOutput, log), PumpLinesAsync(process.StandardError, logError));
        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode;
    }

    private static (string[] Args, Dictionary<string, string> Env) ClientArguments(string connectionString)
    {
        if (string.IsNullOrEmpty(connectionString))
            throw new InvalidOperationException("No PostgreSQL connection string is configured.");

        var csb = new NpgsqlConnectionStringBuilder(connectionString);
        var env = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(csb.Password))
            env["PGPASSWORD"] = csb.Password;
        return (["-h", csb.Host, "-p", csb.Port.ToString(), "-U", csb.Username, "-d", csb.Database], env);
    }

    private static async Task<ProcessOutput> RunServerToolAsync(string tool, string[] args, CancellationToken cancellationToken)
    {
        var path = FindTool(tool);
        // Server tools refuse to run as root; root runs them as the cluster's owner.
        using var process = Environment.IsPrivilegedProcess && !OperatingSystem.IsWindows()
            ? Start("runuser", ["-u", ServiceUser, "--", path, .. args], null)
            : Start(path, args, null);

        var lines = new List<ProcessOutputLine>();
        await Task.WhenAll(
            PumpLinesAsync(process.StandardOutput, l => { lock (lines) lines.Add(new(l, false)); }),
            PumpLinesAsync(process.StandardError, l => { lock (lines) lines.Add(new(l, true)); }));
        await process.WaitForExitAsync(cancellationToken);
        return new ProcessOutput(process.ExitCode, lines);
    }

    private static async Task GiveToServiceUserAsync(string path, CancellationToken cancellationToken)
    {
        if (!Environment.IsPrivilegedProcess || OperatingSystem.IsWindows())
            return;

        using var chown = Start("chown", ["-R", ServiceUser, path], null);
        await chown.WaitForExitAsync(cancellationToken);
        if (chown.ExitCode != 0)
            throw new InvalidOperationException($"Could not give {path} to the {ServiceUser} user: {await chown.StandardError.ReadToEndAsync(cancellationToken)}");
    }

    private static Process Start(string fileName, IEnumerable<string> args, Dictionary<string, string> env)
    {
        var startInfo = new ProcessStartInfo(fileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            // The cluster's owner may not be able to enter the current folder.
            WorkingDirectory = Path.GetTempPath()
        };
        foreach (var a in args)
            startInfo.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? [])
            startInfo.Environment[k] = v;
        return Process.Start(startInfo) ?? throw new InvalidOperationException($"Could not start {fileName}.");
    }

    private static async Task PumpLinesAsync(StreamReader reader, Action<string> handle)
    {
        string line;
        while ((line = await reader.ReadLineAsync()) is not null)
            handle?.Invoke(line);
    }

    /// <summary>
    /// Finds a PostgreSQL program: on PATH (following a link into PostgreSQL's own folder, so that
    /// all tools come from one version), else the newest /usr/lib/postgresql/*/bin.
    /// </summary>
    private static string FindTool(string name)
    {
        var exe = OperatingSystem.IsWindows() ? name + ".exe" : name;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var initdb = new FileInfo(Path.Combine(dir, OperatingSystem.IsWindows() ? "initdb.exe" : "initdb"));
            if (!initdb.Exists)
                continue;
            var binDir = Path.GetDirectoryName((initdb.ResolveLinkTarget(true) ?? initdb).FullName);
            if (File.Exists(Path.Combine(binDir, exe)))
                return Path.Combine(binDir, exe);
        }

        if (Directory.Exists("/usr/lib/postgresql"))
        {
            var bin = Directory.GetDirectories("/usr/lib/postgresql")
                .Select(d => (Dir: d, Version: int.TryParse(Path.GetFileName(d), out var v) ? v : -1))
                .OrderByDescending(d => d.Version)
                .Select(d => Path.Combine(d.Dir, "bin", exe))
                .FirstOrDefault(File.Exists);
            if (bin is not null)
                return bin;
        }

        throw new FileNotFoundException($"PostgreSQL's {name} was not found on PATH or in /usr/lib/postgresql.");
    }

    private static int GetFreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
