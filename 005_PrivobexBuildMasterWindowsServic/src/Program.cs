/*
 * Parses the command line and either hosts the server's background and web services or runs
 * one-off maintenance commands: schema upgrade, database dump, restore, import and export, admin
 * password reset, and Windows service install and uninstall. Main rewrites legacy-style arguments
 * and hands them to the command framework, which dispatches to the nested command types. The run
 * command either starts a supervising host or, with --unsupervised, upgrades or creates the
 * database first and then hosts the worker and web services. Shared process-wide state lives in
 * SharedConfig, which must be initialized before any command touches the database, and in
 * Environment.ExitCode, which RunAsync sets and RunCommand returns.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ConsoleMan;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Embedded;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Serialization;
using Privobex.WindowsServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Npgsql;

namespace Privobex.BuildMaster.Windows.ServiceApplication;

public sealed partial class Program : IConsoleCommandContainer
{
    public static string Name => "buildmaster";
    public static string Description => "Hosts the BuildMaster service and performs various operations.";

    /// <summary>
    /// Registers the subcommands the framework can dispatch to. Install and uninstall are added
    /// only on Windows, so on other platforms they are unknown commands rather than runtime
    /// failures.
    /// </summary>
    public static void Configure(ICommandBuilder builder)
    {
        builder
            .WithCommand<RunCommand>()
            .WithCommand<ResetAdminPasswordCommand>()
            .WithCommand<UpgradeDbCommand>()
            .WithCommand<DatabaseCommand>();

        if (OperatingSystem.IsWindows())
        {
            builder
                .WithCommand<InstallCommand>()
                .WithCommand<UninstallCommand>();
        }
    }

    /// <summary>
    /// Sets the application identity before anything else runs, so later code that reads
    /// PrivobexLib.ApplicationName or ApplicationVersion sees real values.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        PrivobexLib.ApplicationName = "BuildMaster";
        PrivobexLib.ApplicationVersion = typeof(Program).Assembly.GetName().Version!;

        // A first argument of "inedosql" sends the remaining arguments straight to the database
        // updater host. That path skips SharedConfig initialization and the command framework
        // entirely.
        if (args.Length > 0 && args[0] == "inedosql")
        {
            return await Privobex.DbUpdater.ConsoleHost.RunAsync(args.Skip(1));
        }
        else
        {
            // Configuration must be loaded before dispatch, because every command other than the
            // updater passthrough reads connection strings from SharedConfig.
            SharedConfig.Initialize(false);
            return await Command.Create<Program>().ExecuteAsync(FixLegacyArguments(args));
        }
    }

    /// <summary>
    /// Builds a generic host wired to the platform's service manager: the Windows service control
    /// manager on Windows, systemd on Linux. Any other platform throws before a host is built.
    /// </summary>
    private static HostApplicationBuilder CreateHostBuilder()
    {
        // An empty argument array is passed on purpose, so the program's own command-line options
        // never reach the host's configuration system.
        var builder = Host.CreateApplicationBuilder([]);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            builder.Services.AddWindowsService();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            builder.Services.AddSystemd();
        }
        else
        {
            throw new PlatformNotSupportedException("BuildMaster is not supported on this platform.");
        }

        return builder;
    }

    /// <summary>
    /// Rewrites old-style switches into the current syntax. Example: ["/s", "/port=80",
    /// "serviceonly"] becomes ["run", "-s", "--port=80", "--mode=serviceonly"]. When nothing needed
    /// rewriting, the original array instance is returned unchanged.
    /// </summary>
    private static string[] FixLegacyArguments(string[] args)
    {
        // The capacity is one more than the input to leave room for a possible inserted "run"
        // verb.
        var newArgs = new List<string>(args.Length + 1);
        bool hasChanges = false;
        bool wasSArg = false;
        foreach (var arg in args)
        {
            // "/s" is matched case-insensitively and checked before the regex. This matters
            // because "/s" has no "=" and would otherwise pass through untouched.
            if (string.Equals(arg, "/s", StringComparison.OrdinalIgnoreCase))
            {
                newArgs.Add("-s");
                hasChanges = true;
                wasSArg = true;
                continue;
            }

            // Matches "/name=value", where the name is letters only and the value may be empty.
            // Example: "/urls=http" becomes "--urls=http".
            var match = LegacyArgumentRegex().Match(arg);
            if (match.Success)
            {
                newArgs.Add($"--{match.Groups[1].ValueSpan}={match.Groups[2].ValueSpan}");
                hasChanges = true;
            }
            else if (arg is "serviceonly" or "webonly" or "both")
            {
                // Bare positional mode words from the old syntax become the --mode option. The
                // Windows service command line built by InstallCommand still uses this form.
                newArgs.Add("--mode=" + arg);
                hasChanges = true;
            }
            else
            {
                newArgs.Add(arg);
            }
        }

        // A legacy "/s" implied running the service, so "run" is prepended when no argument
        // already names that verb.
        if (wasSArg && !newArgs.Contains("run", StringComparer.OrdinalIgnoreCase))
        {
            newArgs.Insert(0, "run");
            hasChanges = true;
        }

        return hasChanges ? [.. newArgs] : args;
    }

    /// <summary>
    /// Brings the database schema up to the assembly version and returns an exit code. It returns 0
    /// when the schema already matches, the updater's exit code after an upgrade, -1 on a setup
    /// failure, and 1000 when a fresh embedded PostgreSQL database was just created. RunAsync
    /// treats 1000 as a request to stop this process instead of starting services.
    /// </summary>
    private static async Task<int> UpdateDatabaseSchemaAsync()
    {
        // With no SQL or PostgreSQL connection string configured, the code assumes a first run and
        // provisions the embedded database.
        if (string.IsNullOrEmpty(SharedConfig.ConnectionString) && string.IsNullOrEmpty(SharedConfig.PostgresConnectionString))
        {
            // An embedded database that already exists but has no connection string cannot be
            // reconnected from here, so the method stops with -1 rather than initializing over it.
            if (EmbeddedDatabaseMan.IsConfigured)
            {
                Console.Error.WriteLine("Embedded database has already been created but no connection string is available.");
                return -1;
            }

            // The order here is required: initialize the cluster, then start it, then create the
            // database inside it. Each step depends on the previous one, and each failure returns
            // -1 after echoing the tool's output to stderr.
            Console.WriteLine("Initializing embedded database...");
            var res = await EmbeddedDatabaseMan.InitializeDatabaseAsync();
            if (!res.Succeeded)
            {
                Console.Error.WriteLine($"Initialization failed with exit code {res.ProcessOutput.ExitCode}.");
                foreach (var line in res.ProcessOutput.Lines)
                {
                    Console.Error.WriteLine(line.Text);
                }
                return -1;
            }
            Console.WriteLine("Embedded database initialized.");

            Console.WriteLine("Starting embedded database...");
            var startRes = await EmbeddedDatabaseMan.StartDatabaseAsync();
            if (startRes.ExitCode != 0)
            {
                Console.Error.WriteLine($"Embedded database failed to start with exit code {startRes.ExitCode}.");
                foreach (var line in startRes.Lines)
                {
                    Console.Error.WriteLine(line.Text);
                }

                return -1;
            }

            Console.WriteLine("Embedded database is online.");
            // The cluster's connection string from the initialization result is used here, because
            // the target database does not exist yet.
            Console.WriteLine("Creating buildmaster database...");
            try
            {
                await EmbeddedDatabaseMan.CreateBuildMasterDatabaseAsync(res.ConnectionString);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Failed to create buildmaster database: {ex.Message}");
                return -1;
            }

            // Reuses the cluster connection settings and points them at the newly created database
            // by replacing only the Database keyword.
            var csb = new NpgsqlConnectionStringBuilder(res.ConnectionString)
            {
                Database = "buildmaster"
            };
            var connString = csb.ToString();
            // Registers the new connection in shared configuration so later code, including the
            // schema update below, picks it up through SharedConfig.
            SharedConfig.AddPostgreSqlConnection(connString, false);

            Console.WriteLine("Initializing database schema...");
            // Runs the PostgreSQL script package through the in-process updater. A failure is only
            // reported here; it does not change the value this branch returns.
            var updateResult = await Privobex.DbUpdater.ConsoleHost.RunAsync(["update", Path.Combine(AppContext.BaseDirectory, "SqlScriptsPostgres.zip"), "--platform=pgsql", "--connection-string=" + SharedConfig.PostgresConnectionString]);
            if (updateResult != 0)
            {
                Console.Error.WriteLine("Database schema failed to initialize.");
            }
            else
            {
                Console.WriteLine("Database schema initialized.");
            }

            // The optional seed file is looked for in the parent directory of the embedded data
            // directory.
            var initConfigPath = Path.Combine(Path.GetDirectoryName(EmbeddedDatabaseMan.DataDirectory)!, ".initconfig.json");
            if (File.Exists(initConfigPath))
            {
                using var initConfigStream = File.OpenRead(initConfigPath);
                var initConfig = JsonSerializer.Deserialize(initConfigStream, InitConfigJsonContext.Default.InitConfig);
                if (initConfig is not null)
                {
                    Console.WriteLine("Initializing configuration values...");

                    // Seed values are written through a direct Npgsql connection with the stored
                    // procedure, one call per non-empty setting.
                    using var conn = new NpgsqlConnection(connString);
                    await conn.OpenAsync();
                    WriteInitConfigValue("Extensions.ExtensionsPath", initConfig.ExtensionsPath, conn);
                    WriteInitConfigValue("Extensions.CommonCachePath", initConfig.ExtensionsCommonCachePath, conn);
                    WriteInitConfigValue("Extensions.BuiltInExtensionsPath", initConfig.BuiltInExtensionsPath, conn);
                    WriteInitConfigValue("Artifacts.BasePath", initConfig.ArtifactsBasePath, conn);
                    WriteInitConfigValue("System.ServiceTempPath", initConfig.ServiceTempPath, conn);
                    WriteInitConfigValue("System.WebTempPath", initConfig.WebTempPath, conn);
                    Console.WriteLine("Configuration values written.");
                }
            }

            // Sentinel value checked by RunAsync; it is never produced by the upgrade path below.
            return 1000;
        }

        Console.WriteLine($"BuildMaster version is {typeof(Program).Assembly.GetName().Version}.");
        var currentVersion = GetSchemaVersion();
        Console.WriteLine($"Current DB schema version is {currentVersion?.ToString() ?? "unknown"}.");
        // Version equality compares every component, so any difference, even in revision only,
        // runs the updater. An unknown (null) current version also always runs it.
        if (currentVersion == typeof(Program).Assembly.GetName().Version)
            return 0;
        Console.WriteLine("Updating database schema...");

        int exitCode;
        // The script package and platform flag are chosen by whether PostgreSQL is enabled;
        // otherwise the default SqlScripts package runs with the plain connection string.
        if (!SharedConfig.PostgresEnabled)
        {
            exitCode = await Privobex.DbUpdater.ConsoleHost.RunAsync(["update", Path.Combine(AppContext.BaseDirectory, "SqlScripts.zip"), "--connection-string=" + SharedConfig.ConnectionString]);
        }
        else
        {
            exitCode = await Privobex.DbUpdater.ConsoleHost.RunAsync(["update", Path.Combine(AppContext.BaseDirectory, "SqlScriptsPostgres.zip"), "--platform=pgsql", "--connection-string=" + SharedConfig.PostgresConnectionString]);
        }

        // This seed path applies only to Windows installs on the non-PostgreSQL database and reads
        // the file from the machine-wide application data folder.
        if (OperatingSystem.IsWindows() && !SharedConfig.PostgresEnabled)
        {
            var initConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BuildMaster", ".initconfig.json");
            if (File.Exists(initConfigPath))
            {
                using var initConfigStream = File.OpenRead(initConfigPath);
                var initConfig = JsonSerializer.Deserialize(initConfigStream, InitConfigJsonContext.Default.InitConfig);
                if (initConfig is not null)
                {
                    Console.WriteLine("Initializing configuration values...");
                    // Each seed value is applied only when the file supplies one and the setting
                    // is currently empty, so values an administrator already configured are never
                    // overwritten.
                    if (!string.IsNullOrEmpty(initConfig.ExtensionsPath) && string.IsNullOrEmpty(BuildMasterConfig.Extensions.ExtensionsPath))
                    {
                        BuildMasterConfig.Extensions.ExtensionsPath = initConfig.ExtensionsPath;
                    }

                    if (!string.IsNullOrEmpty(initConfig.ExtensionsCommonCachePath) && string.IsNullOrEmpty(BuildMasterConfig.Extensions.CommonCachePath))
                    {
                        BuildMasterConfig.Extensions.CommonCachePath = initConfig.ExtensionsCommonCachePath;
                    }

                    if (!string.IsNullOrEmpty(initConfig.BuiltInExtensionsPath) && string.IsNullOrEmpty(BuildMasterConfig.Extensions.BuiltInExtensionsPath))
                    {
                        BuildMasterConfig.Extensions.BuiltInExtensionsPath = initConfig.BuiltInExtensionsPath;
                    }

                    if (!string.IsNullOrEmpty(initConfig.ArtifactsBasePath) && string.IsNullOrEmpty(BuildMasterConfig.Artifacts.BasePath))
                    {
                        BuildMasterConfig.Artifacts.BasePath = initConfig.ArtifactsBasePath;
                    }

                    if (!string.IsNullOrEmpty(initConfig.ServiceTempPath) && string.IsNullOrEmpty(BuildMasterConfig.System.ServiceTempPath))
                    {
                        BuildMasterConfig.System.ServiceTempPath = initConfig.ServiceTempPath;
                    }

                    if (!string.IsNullOrEmpty(initConfig.WebTempPath) && string.IsNullOrEmpty(BuildMasterConfig.System.WebTempPath))
                    {
                        BuildMasterConfig.System.WebTempPath = initConfig.WebTempPath;
                    }

                    Console.WriteLine("Configuration values written.");
                }
            }
        }

        // Upgrade notifications are raised only when a previous schema version was known; a fresh
        // or unreadable version produces none.
        if (currentVersion is not null)
        {
            string? notes = null;
            var newVersion = typeof(Program).Assembly.GetName().Version!;
            var oldVersionFormatted = $"20{currentVersion.Major}.{currentVersion.Build}";
            var newVersionFormatted = $"20{newVersion.Major}.{newVersion.Build}";
            // Only forward upgrades produce notes. A downgrade, or a change confined to the
            // revision component, leaves notes null.
            if (currentVersion < newVersion)
            {
                // A change in the major number selects the major-upgrade text; otherwise a minor
                // or build change selects the change-list text.
                if (currentVersion.Major != newVersion.Major)
                {
                    notes = $"""
                        The upgrade has been completed successfully, and the system is operating as expected. This was a major upgrade, and you can read the release notes here:
                        https://docs.vendor.example/buildmaster-upgrade-20{newVersion.Major}

                        The upgrade notes will indicate if any additional actions are required. Please report any issues through the [standard support channels](https://vendor.example/support).
                        """;
                }
                else if (currentVersion.Minor != newVersion.Minor || currentVersion.Build != newVersion.Build)
                {
                    notes = $"""
                        The upgrade has been completed successfully, and the system is operating as expected. A list of changes between {oldVersionFormatted} to {newVersionFormatted} is available on MyPrivobex:
                        https://my.vendor.example/downloads/upgrade?product=BuildMaster&fromVersion={oldVersionFormatted}&toVersion={newVersionFormatted}

                        No special action is required at this time. Please report any issues through the [standard support channels](https://vendor.example/support).
                        """;
                }
            }

            if (notes is not null)
            {
                // A failure to record the notification is swallowed so it cannot alter the
                // upgrade's exit code.
                try
                {
                    DB.Notifications_AddNotification(
                        "BuildMaster has been upgraded from " + oldVersionFormatted + " to " + newVersionFormatted,
                        notes
                    );
                }
                catch
                {
                }
            }
        }

        return exitCode;
    }

    /// <summary>
    /// Writes one configuration value through the Configuration_SetValue procedure on an already
    /// opened connection. Null or empty values are skipped, so a missing JSON property leaves the
    /// setting untouched.
    /// </summary>
    internal static void WriteInitConfigValue(string name, string? value, NpgsqlConnection conn)
    {
        if (string.IsNullOrEmpty(value))
            return;

        // The unnamed parameters added below bind positionally to $1 and $2, in the order they are
        // added.
        using var cmd = new NpgsqlCommand("CALL \"Configuration_SetValue\"($1, $2)", conn);
        cmd.Parameters.AddWithValue(name);
        cmd.Parameters.AddWithValue(value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads the stored schema version from the Diagnostics.DbVersion setting. It returns null when
    /// the value is missing or unparsable, or when the database call throws for any reason.
    /// </summary>
    internal static Version? GetSchemaVersion()
    {
        try
        {
            // TryParse leaves version null on failure, so a malformed or absent value falls
            // through as null rather than throwing.
            Version.TryParse(DB.Configuration_GetValue("Diagnostics.DbVersion")?.Value_Text, out var version);
            return version;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Source-generated regex for "/name=value" arguments. ExplicitCapture makes only the numbered
    /// named groups 1 and 2 capture.
    /// </summary>
    [GeneratedRegex(@"\A/(?<1>[a-zA-Z]+)=(?<2>.*)\z", RegexOptions.ExplicitCapture)]
    private static partial Regex LegacyArgumentRegex();

    [JsonSourceGenerationOptions]
    [JsonSerializable(typeof(InitConfig))]
    private sealed partial class InitConfigJsonContext : JsonSerializerContext;

    /// <summary>
    /// Shape of the optional .initconfig.json seed file. Every property is optional, and property
    /// names must match the JSON keys under the default source-generated serializer options.
    /// </summary>
    private sealed class InitConfig
    {
        public string? ExtensionsPath { get; set; }
        public string? ExtensionsCommonCachePath { get; set; }
        public string? BuiltInExtensionsPath { get; set; }
        public string? ArtifactsBasePath { get; set; }
        public string? ServiceTempPath { get; set; }
        public string? WebTempPath { get; set; }
    }

    /// <summary>
    /// Groups the database maintenance subcommands under "database".
    /// </summary>
    private sealed class DatabaseCommand : IConsoleCommandContainer
    {
        public static string Name => "database";
        public static string Description => "Commands for performing database maintenance operations";
        public static void Configure(ICommandBuilder builder) => builder
            .WithCommand<DumpCommand>()
            .WithCommand<RestoreCommand>()
            .WithCommand<ImportCommand>()
            .WithCommand<ExportCommand>();

        private sealed class DumpCommand : IConsoleCommand
        {
            public static string Name => "dump";
            public static string Description => "Writes a database backup to a file";
            public static void Configure(ICommandBuilder builder) => builder
                .WithOption<FileOption>();

            /// <summary>
            /// Creates or truncates the output file before the backup starts, so an existing file
            /// at that path is replaced. The backup routine's return value becomes the exit code.
            /// </summary>
            public static async Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
            {
                var outputFile = context.GetOption<FileOption>();
                Console.WriteLine("Writing database backup to " + outputFile + "...");
                using var outputStream = File.Create(outputFile);
                return await EmbeddedDatabaseMan.BackupDatabaseAsync(outputStream, Console.WriteLine);
            }

            private sealed class FileOption : IConsoleOption
            {
                public static bool Required => true;
                public static string Name => "--file";
                public static string Description => "Output file for database backup";
            }
        }

        private sealed class RestoreCommand : IConsoleCommand
        {
            public static string Name => "restore";
            public static string Description => "Restores a database backup";
            public static void Configure(ICommandBuilder builder) => builder
                .WithOption<FileOption>();

            /// <summary>
            /// Restore reads from the given path with no existence check here; progress goes to
            /// stdout and errors to stderr.
            /// </summary>
            public static async Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
            {
                var backupFile = context.GetOption<FileOption>();
                Console.WriteLine("Restoring database from backup file " + backupFile + "...");
                return await EmbeddedDatabaseMan.RestoreDatabaseAsync(backupFile, Console.WriteLine, Console.Error.WriteLine);
            }

            private sealed class FileOption : IConsoleOption
            {
                public static bool Required => true;
                public static string Name => "--file";
                public static string Description => "Input file for database backup";
            }
        }

        private sealed class ImportCommand : IConsoleCommand
        {
            public static string Name => "import";
            public static string Description => "Import from a database export file";
            public static void Configure(ICommandBuilder builder) => builder
                .WithOption<FileOption>();

            /// <summary>
            /// Resolves the path to an absolute one, refuses a missing file with -1, and runs the
            /// import synchronously. Any exception from the importer is printed in full and mapped
            /// to -1.
            /// </summary>
            public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
            {
                var fileName = Path.GetFullPath(context.GetOption<FileOption>());
                if (!File.Exists(fileName))
                {
                    CM.WriteError<FileOption>("File not found");
                    return Task.FromResult(-1);
                }

                try
                {
                    // The log handler is static on DatabaseImporter, so it must be set before
                    // BeginImport for progress to reach the console.
                    DatabaseImporter.LogMessageHandler = Console.WriteLine;
                    DatabaseImporter.BeginImport(fileName, true);
                }
                catch (Exception ex)
                {
                    CM.WriteError($"Error importing database: {ex}");
                    return Task.FromResult(-1);
                }

                return Task.FromResult(0);
            }

            private sealed class FileOption : IConsoleOption
            {
                public static bool Required => true;
                public static string Name => "--file";
                public static string Description => "Input file for database import";
            }
        }

        private sealed class ExportCommand : IConsoleCommand
        {
            public static string Name => "export";
            public static string Description => "Export database to file";
            public static void Configure(ICommandBuilder builder) => builder
                .WithOption<FileOption>();

            /// <summary>
            /// Unlike dump, export refuses to overwrite: an existing file yields -1 before anything
            /// is created.
            /// </summary>
            public static async Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
            {
                var fileName = Path.GetFullPath(context.GetOption<FileOption>());
                if (File.Exists(fileName))
                {
                    CM.WriteError<FileOption>("File already exists");
                    return -1;
                }

                CM.WriteLine(["Exporting database to ", new TextSpan(fileName, ConsoleColor.White), "..."]);

                // The stream is disposed when the method returns, after the export has been
                // awaited, so the file is flushed and closed on both success and cancellation.
                using var stream = File.Create(fileName);
                await DatabaseExporter.ExportDatabaseAsync(stream, cancellationToken);
                CM.WriteLine("Export complete.");

                return 0;
            }

            private sealed class FileOption : IConsoleOption
            {
                public static bool Required => true;
                public static string Name => "--file";
                public static string Description => "Output file for database export";
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private sealed class InstallCommand : IConsoleCommand
    {
        public static string Name => "install";
        public static string Description => "Installs the BuildMaster service as a Windows service.";

        public static void Configure(ICommandBuilder builder) => builder
            .WithOption<WebFlag>()
            .WithOption<UserOption>()
            .WithOption<PasswordOption>();

        /// <summary>
        /// Always reports 0 once Install returns; any failure surfaces as an exception from the
        /// service calls.
        /// </summary>
        public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
        {
            Install(context.HasFlag<WebFlag>(), context.GetOption<UserOption>(), context.GetOptionOrDefault<PasswordOption>());
            return Task.FromResult(0);
        }

        /// <summary>
        /// Reinstalls from scratch. An existing service is stopped if it accepts a stop, the call
        /// waits until it is fully stopped, the service is deleted, and then it is created again
        /// with the current executable and account.
        /// </summary>
        private static void Install(bool web, string user, string password)
        {
            // The existing service handle is disposed at the end of this block, before the new
            // service is created.
            using (var svc = WindowsService.GetService(BuildMasterService.Name))
            {
                if (svc is not null)
                {
                    Console.WriteLine("Service " + BuildMasterService.Name + " already exists; attempting to uninstall...");
                    // The wait blocks indefinitely until the service reports Stopped, so the
                    // delete below runs only on a stopped service.
                    using (var svcCtl = new ServiceController(BuildMasterService.Name))
                    {
                        if (svcCtl.CanStop)
                        {
                            Console.WriteLine("Stopping service " + BuildMasterService.Name + "...");
                            svcCtl.Stop();
                            svcCtl.WaitForStatus(ServiceControllerStatus.Stopped);
                        }
                    }
                    svc.Delete();
                    Console.WriteLine("Service removed.");
                }
            }

            var mode = web ? "both" : "serviceonly";
            // Builds a quoted executable path from the assembly path with ".dll" replaced by
            // ".exe", followed by the legacy arguments. Example for --web: "...exe" run both -s.
            // FixLegacyArguments turns "both" into --mode=both when the service starts.
            var exe = $"\"{typeof(Program).Assembly.Location.Replace(".dll", ".exe")}\" run {mode} -s";

            Console.WriteLine("Attempting to create service " + BuildMasterService.Name + "...");
            using (var svc = WindowsService.CreateService(BuildMasterService.Name, BuildMasterService.FriendlyName, exe, user, password))
            {
                svc.Description = BuildMasterService.Description;
                Console.WriteLine("Service installed.");
            }
        }

        /// <summary>
        /// Hidden flag that adds the web server to the installed service's mode.
        /// </summary>
        private sealed class WebFlag : IConsoleFlagOption
        {
            public static string Name => "--web";
            public static string Description => string.Empty;
            public static bool Undisclosed => true;
        }

        /// <summary>
        /// Service account name, defaulting to the built-in Network Service account.
        /// </summary>
        private sealed class UserOption : IConsoleOption
        {
            public static bool Required => true;
            public static string Name => "--user";
            public static string Description => "The user name of the service account.";
            public static string DefaultValue => @"NT AUTHORITY\NETWORK SERVICE";
        }

        /// <summary>
        /// Optional service account password, read with GetOptionOrDefault.
        /// </summary>
        private sealed class PasswordOption : IConsoleOption
        {
            public static bool Required => false;
            public static string Name => "--password";
            public static string Description => "The password of the service account.";
        }
    }

    /// <summary>
    /// Restores administrator access through the built-in user directory. It disables every other
    /// directory, forces username/password login only, and ensures an Admin user in an
    /// Administrators group, with a known password and a role granting all tasks.
    /// </summary>
    private sealed class ResetAdminPasswordCommand : IConsoleCommand
    {
        public static string Name => "resetadminpassword";
        public static string Description => "Switches to the built-in user directory and changes the Admin account password to \"Admin\".";
        public static void Configure(ICommandBuilder builder) { }

        public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
        {
            Console.WriteLine("Ensuring user directories exist...");
            // The directory's display name is read from the attribute on BuiltInDirectory and may
            // be null if the attribute is absent.
            var builtInDirectoryName = typeof(BuiltInDirectory).GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;
            var persistedBuiltInConfig = Persistence.SerializeToPersistedObjectXml(new BuiltInDirectory());
            // Saves a default built-in directory configuration, serialized to the persisted XML
            // format, so the directory exists before it is enabled below.
            DB.UserDirectories_CreateOrUpdateDirectory(
                builtInDirectoryName,
                persistedBuiltInConfig,
                null,
                1
            );

            Console.WriteLine("Enabling only BuiltInDirectory...");
            // Every directory is disabled first, so that only directory id 1 is enabled after the
            // next call.
            foreach (var dir in DB.UserDirectories_GetDirectories())
            {
                DB.UserDirectories_SetEnabled(dir.UserDirectory_Id, (YNIndicator)false);
            }

            DB.UserDirectories_SetEnabled(1, (YNIndicator)true);

            // Integrated and SAML logins are turned off so the built-in username/password login is
            // the only way in.
            Console.WriteLine("Setting UsernamePasswordAuthenticationEnabled to true...");
            BuildMasterConfig.Web.UsernamePasswordAuthenticationEnabled = true;

            Console.WriteLine("Setting IntegratedAuthenticationEnabled to false...");
            BuildMasterConfig.Web.IntegratedAuthenticationEnabled = false;

            Console.WriteLine("Setting SAMLAuthenticationEnabled to false...");
            BuildMasterConfig.Web.SAMLAuthenticationEnabled = false;

            Console.WriteLine("Ensuring \"Administrators\" group...");
            // The group must exist before the user is written, because the user's group XML below
            // refers to it by name.
            var adminGroup = DB.Users_GetGroups().FirstOrDefault(g => string.Equals(g.Group_Name, "Administrators", StringComparison.OrdinalIgnoreCase));
            if (adminGroup is null)
            {
                DB.Users_CreateGroup("Administrators");
            }

            Console.WriteLine("Ensuring \"Admin\" user ...");
            // Admin lookup and group membership are checked separately. An existing Admin outside
            // the group is rewritten with its display name and email kept, a missing one is
            // created, and an Admin already in the group is left as is.
            var adminUser = DB.Users_GetUsers(null).FirstOrDefault(u => string.Equals(u.User_Name, "Admin", StringComparison.OrdinalIgnoreCase));
            var isInAdminGroup = DB.Users_GetUsersInGroup("Administrators").Any(u => string.Equals(u.User_Name, "Admin", StringComparison.OrdinalIgnoreCase));
            if (adminUser is not null && !isInAdminGroup)
            {
                Console.WriteLine("Adding Admin to Administrators group...");
                DB.Users_CreateOrUpdateUser("Admin", adminUser.Display_Name, adminUser.Email_Address, "<groups><group>Administrators</group></groups>");
            }
            else if (adminUser is null)
            {
                Console.WriteLine("No existing Admin account was found. Creating...");
                DB.Users_CreateOrUpdateUser("Admin", "Admin", null, "<groups><group>Administrators</group></groups>");
            }

            Console.WriteLine("Setting \"Admin\" password to \"Admin\"...");
            // The password is set after the user is guaranteed to exist.
            BuiltInDirectory.SetPassword("Admin", "Admin");

            Console.WriteLine("Ensuring \"Administer\" task ...");
            // Reuses the existing Administer role's id when one is found, so the role is updated
            // instead of duplicated. Its task list is every task id joined by commas, for example
            // "1,2,3".
            var role = DB.Security_CreateOrUpdateRole(
                DB.Security_GetRoles(null).FirstOrDefault(r => string.Equals(r.Role_Name, "Administer", StringComparison.OrdinalIgnoreCase))?.Role_Id,
                "Administer",
                "Allows unrestricted access to all functionality within ProGet.",
                string.Join(",", DB.Security_GetTasks().Select(t => t.Task_Id.ToString()))
            );

            Console.WriteLine("Assigning \"Administer\" task ...");
            // Grants the Administer role to the Administrators group.
            DB.Security_AddPrivilege(null, "Administrators", "G", role, null, null, null, "G");

            Console.WriteLine("Admin account reset.");

            return Task.FromResult(0);
        }
    }

    /// <summary>
    /// Starts the server in one of two ways. By default a supervising host runs SupervisorService;
    /// with --unsupervised the process runs the worker and web services itself.
    /// </summary>
    private sealed class RunCommand : IConsoleCommand
    {
        public static string Name => "run";
        public static string Description => "Runs the BuildMaster service.";

        public static void Configure(ICommandBuilder builder) => builder
            .WithOption<ModeOption>()
            .WithOption<RunAsServiceFlag>()
            .WithOption<LinuxContainerFlag>()
            .WithOption<UrlsOption>()
            .WithOption<SupervisorPidOption>()
            .WithOption<ControlPipeOption>()
            .WithOption<DatabaseImportFileOption>()
            .WithOption<UnsupervisedOption>();

        /// <summary>
        /// Execution mode parsed from --mode. It decides which hosted services are added in
        /// RunAsync.
        /// </summary>
        private enum WebServerMode
        {
            Both = 0,
            ServiceOnly = 1,
            WebOnly = 2,
        }

        /// <summary>
        /// Hidden mode option with a default of "both", so a missing --mode runs both the worker
        /// and web services.
        /// </summary>
        private sealed class ModeOption : IConsoleEnumOption<WebServerMode>
        {
            public static bool Required => false;
            public static string Name => "--mode";
            public static string Description => string.Empty;
            public static bool Undisclosed => true;
            public static string DefaultValue => "both";
        }
        private sealed class RunAsServiceFlag : IConsoleFlagOption
        {
            public static string Name => "-s";
            public static string Description => string.Empty;
            public static bool Undisclosed => true;
        }
        private sealed class LinuxContainerFlag : IConsoleFlagOption
        {
            public static string Name => "--linuxContainer";
            public static string Description => string.Empty;
            public static bool Undisclosed => true;
        }
        private sealed class UrlsOption : IConsoleOption
        {
            public static bool Required => false;
            public static string Name => "--urls";
            public static string Description => string.Empty;
            public static bool Undisclosed => true;
        }
        private sealed class SupervisorPidOption : IConsoleOption
        {
            public static bool Required => false;
            public static string Name => "--supervisorPid";
            public static string Description => string.Empty;
            public static bool Undisclosed => true;
        }
        private sealed class ControlPipeOption : IConsoleOption
        {
            public static bool Required => false;
            public static string Name => "--controlPipe";
            public static string Description => string.Empty;
            public static bool Undisclosed => true;
        }
        private sealed class DatabaseImportFileOption : IConsoleOption
        {
            public static bool Required => false;
            public static string Name => "--databaseImportFile";
            public static string Description => string.Empty;
            public static bool Undisclosed => true;
        }
        /// <summary>
        /// Hidden flag that runs the services directly in this process instead of under a
        /// supervisor host.
        /// </summary>
        private sealed class UnsupervisedOption : IConsoleFlagOption
        {
            public static string Name => "--unsupervised";
            public static string Description => string.Empty;
            public static bool Undisclosed => true;
        }

        /// <summary>
        /// Returns Environment.ExitCode rather than a local value, because RunAsync reports
        /// failures such as an unsupported control pipe by setting that process-wide code.
        /// </summary>
        public static async Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
        {
            var mode = context.GetEnumValue<ModeOption, WebServerMode>();
            var ignoredUrlsOption = context.GetOptionOrDefault<UrlsOption>();
            // An absent or non-integer --supervisorPid yields null, which disables supervisor
            // watching in RunAsync.
            var supervisorPid = context.TryGetOption<SupervisorPidOption, int>(out var tempPid) ? tempPid : null as int?;
            var controlPipe = context.GetOptionOrDefault<ControlPipeOption>();
            var dbImportFile = context.GetOptionOrDefault<DatabaseImportFileOption>();

            if (context.HasFlag<UnsupervisedOption>())
            {
                await RunAsync(mode, ignoredUrlsOption, supervisorPid, controlPipe, dbImportFile, cancellationToken);
            }
            else
            {
                // Supervised path: the host itself runs SupervisorService, with the mode passed
                // through its static Mode property before the host starts. In WebOnly mode no
                // hosted service is added here.
                var builder = Program.CreateHostBuilder();
                if (mode != WebServerMode.WebOnly)
                {
                    SupervisorService.Mode = mode.ToString().ToLowerInvariant();
                    builder.Services.AddHostedService<SupervisorService>();
                }
                await builder.Build().RunAsync(cancellationToken);
            }

            return Environment.ExitCode;
        }

        /// <summary>
        /// Unsupervised startup. It upgrades or creates the schema unless importing, registers
        /// agent connection factories, builds a host with the services the mode asks for, and runs
        /// it until cancellation, the supervisor process exits, the control pipe signals, or a
        /// restart is requested.
        /// </summary>
        private static async Task RunAsync(WebServerMode mode, string urls, int? supervisorPid, string controlPipe, string databaseImportFile, CancellationToken cancellationToken)
        {
            // An anonymous control pipe is a Windows-only mechanism here, so on other platforms
            // the option is rejected with exit code -1 before anything starts.
            if (!OperatingSystem.IsWindows() && !string.IsNullOrEmpty(controlPipe))
            {
                Console.Error.WriteLine("--controlPipe is only supported on Windows.");
                Environment.ExitCode = -1;
                return;
            }

            Logger.TryAddMessenger<ConsoleMessenger>();

            // Import mode requires both PostgreSQL and a non-blank import file. It skips the
            // schema update and the worker service, while the web service still starts in Both or
            // WebOnly mode.
            bool importMode = SharedConfig.PostgresEnabled && !string.IsNullOrWhiteSpace(databaseImportFile);

            if (!importMode)
            {
                var result = 0;
                try
                {
                    // Any exception from the schema step is mapped to -1, so a failed upgrade
                    // still continues into DatabaseMan.ChangeScriptError below instead of crashing
                    // startup.
                    result = await UpdateDatabaseSchemaAsync();
                }
                catch
                {
                    result = -1;
                }

                // 1000 means a new embedded database was just provisioned. The method returns
                // without building a host, so this process ends after initialization.
                if (result == 1000)
                {
                    Console.WriteLine("Database was initialized. Restarting service process...");
                    return;
                }

                if (result != 0)
                {
                    DatabaseMan.ChangeScriptError();
                }
            }

            Logger.TryAddMessenger<SubscriptionMessenger>();

            // The import starts before the host is built, once the database has been switched with
            // DatabaseMan.Unincluse.
            if (importMode)
            {
                Console.WriteLine("Importing database...");
                DatabaseMan.Unincluse();
                DatabaseImporter.BeginImport(databaseImportFile!, false);
            }

            // The service's runners and the web application's pages both reach remote servers through these.
            Privobex.BuildMaster.Extensibility.Agents.AgentConnectionFactory.Register<Privobex.BuildMaster.Extensibility.Agents.TcpAgent>(Privobex.BuildMaster.Windows.ServiceApplication.Agents.PrivobexAgentConnection.CreateAsync);
            Privobex.BuildMaster.Extensibility.Agents.AgentConnectionFactory.Register<Privobex.BuildMaster.Extensibility.Agents.Tcp.PullTcpAgent>(Privobex.BuildMaster.Windows.ServiceApplication.Agents.PrivobexAgentConnection.CreateAsync);
            Privobex.BuildMaster.Extensibility.Agents.AgentConnectionFactory.Register<Privobex.BuildMaster.Extensibility.Agents.PowerShell.PowerShellAgent>(Privobex.BuildMaster.Windows.ServiceApplication.Agents.PowerShellAgentConnection.CreateAsync);
            Privobex.BuildMaster.Extensibility.Agents.AgentConnectionFactory.Register<Privobex.BuildMaster.Extensibility.Agents.Ssh.SshAgent>(Privobex.BuildMaster.Windows.ServiceApplication.Agents.SshAgentConnection.CreateAsync);

            // A host builder separate from the supervisor's, holding only the services chosen
            // below.
            var builder = Program.CreateHostBuilder();

            builder.Services.AddHttpClient();

            // The worker service is skipped in import mode and in WebOnly mode.
            if (!importMode)
            {
                if (mode == WebServerMode.Both || mode == WebServerMode.ServiceOnly)
                {
                    builder.Services.AddHostedService<BuildMasterService>();
                }
            }

            if (mode == WebServerMode.Both || mode == WebServerMode.WebOnly)
            {
                builder.Services.AddHostedService<BuildMasterWebService>();
            }

            // --urls is still accepted so old command lines parse, but it only produces a warning.
            if (!string.IsNullOrEmpty(urls))
            {
                Logger.Warning("--urls argument has been deprecated and is now ignored.");
            }

            // Collects watcher tasks whose completion should stop the host: at most two, one for
            // the supervisor process and one for the control pipe.
            var tasks = new List<Task>(2);

            if (supervisorPid.HasValue)
            {
                tasks.Add(WatchProcessAsync(supervisorPid.Value, cancellationToken));
            }

            if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(controlPipe))
            {
                tasks.Add(WatchControlPipeAsync(controlPipe, cancellationToken));
            }

            if (tasks.Count > 0)
            {
                using var cts = new CancellationTokenSource();
                // Whichever watcher finishes first cancels cts. Because both watchers swallow
                // their own errors, a watcher that fails also counts as finishing.
                _ = Task.WhenAny(tasks).ContinueWith(_ => cts.Cancel());

                // The host stops on either watcher completion or RestartMan's restart token. This
                // branch blocks the thread until the host has shut down.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, RestartMan.RestartToken);
                builder.Build().RunAsync(linkedCts.Token).GetAwaiter().GetResult();
            }
            else
            {
                // Without watchers, the host runs until the command's cancellation token fires.
                await Microsoft.Extensions.Hosting.HostingAbstractionsHostExtensions.RunAsync(builder.Build(), cancellationToken);
            }
        }


#pragma warning disable CA1416 // Validate platform compatibility
        /// <summary>
        /// Reads the inherited anonymous pipe one byte at a time. It completes when an 'E' byte
        /// arrives, when the writer closes the pipe (read returns 0), or on any exception,
        /// including cancellation or an invalid handle string.
        /// </summary>
        [SupportedOSPlatform("windows")]
        internal static async Task WatchControlPipeAsync(string pipeHandleAsString, CancellationToken cancellationToken = default)
        {
            try
            {
                using var pipeClient = new AnonymousPipeClientStream(PipeDirection.In, pipeHandleAsString);
                // A one-byte buffer makes each read return exactly one control character.
                var buffer = new byte[1];

                while (await pipeClient.ReadAsync(buffer, cancellationToken) > 0)
                {
                    if (buffer[0] == 'E')
                        break;
                }
            }
            catch
            {

            }
        }
#pragma warning restore CA1416 // Validate platform compatibility

        /// <summary>
        /// Completes when the process with the given id exits. If no such process is running,
        /// GetProcessById throws and the exception is swallowed, so the task completes at once and
        /// RunAsync shuts the host down.
        /// </summary>
        internal static async Task WatchProcessAsync(int pid, CancellationToken cancellationToken = default)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                await process.WaitForExitAsync(cancellationToken);
            }
            catch { }
        }
    }

    /// <summary>
    /// Stops and removes the Windows service. It reports 0 whether or not the service existed.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private sealed class UninstallCommand : IConsoleCommand
    {
        public static string Name => "uninstall";
        public static string Description => "Uninstalls the BuildMaster Windows service.";
        public static void Configure(ICommandBuilder builder) { }

        public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
        {
            // The attribute only guides analyzers, so the platform is checked again at run time.
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException();

            // Stop errors are ignored. This includes the exception ServiceController raises when
            // the service does not exist, so a missing service falls through to the not-installed
            // message.
            try
            {
                using (var svcCtl = new ServiceController(BuildMasterService.Name))
                {
                    if (svcCtl.CanStop)
                    {
                        Console.WriteLine("Stopping service " + BuildMasterService.Name + "...");
                        svcCtl.Stop();
                        svcCtl.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                }
            }
            catch { }

            // The handle is disposed in finally, so it is released even if Delete throws.
            var svc = WindowsService.GetService(BuildMasterService.Name);
            try
            {
                if (svc is not null)
                {
                    Console.WriteLine("Uninstalling service " + BuildMasterService.Name + "...");
                    svc.Delete();
                    Console.WriteLine("Service removed.");
                }
                else
                {
                    Console.WriteLine("Service " + BuildMasterService.Name + " is not installed.");
                }

                return Task.FromResult(0);
            }
            finally
            {
                svc?.Dispose();
            }
        }
    }

    /// <summary>
    /// Runs the schema upgrade on its own and returns its code unchanged, so a fresh embedded setup
    /// exits with 1000.
    /// </summary>
    private sealed class UpgradeDbCommand : IConsoleCommand
    {
        public static string Name => "upgradedb";
        public static string Description => "Upgrades the database schema version to this version of BuildMaster.";
        public static void Configure(ICommandBuilder builder) { }

        public static Task<int> ExecuteAsync(CommandContext context, CancellationToken cancellationToken)
        {
            return UpdateDatabaseSchemaAsync();
        }
    }

#pragma warning disable CA1416
    [SupportedOSPlatform("windows")]
    private static partial class ServiceControlSecurity
    {
        /// <summary>
        /// Win32 flag selecting the DACL part of a security descriptor for SetNamedSecurityInfo.
        /// </summary>
        private const uint DACL_SECURITY_INFORMATION = 0x00000004;

        /// <summary>
        /// Mirrors the Win32 SE_OBJECT_TYPE values; the shown code passes only SE_SERVICE.
        /// </summary>
        private enum SE_OBJECT_TYPE : uint
        {
            SE_UNKNOWN_OBJECT_TYPE = 0,
            SE_FILE_OBJECT = 1,
            SE_SERVICE = 2,
            SE_PRINTER = 3,
            SE_REGISTRY_KEY = 4,
            SE_LMSHARE = 5,
            SE_KERNEL_OBJECT = 6,
            SE_WINDOW_OBJECT = 7,
            SE_DS_OBJECT = 8,
            SE_DS_OBJECT_ALL = 9,
            SE_PROVIDER_DEFINED_OBJECT = 10,
            SE_WMIGUID_OBJECT = 11,
            SE_REGISTRY_WOW64_32KEY = 12
        }

        /// <summary>
        /// Applies a discretionary ACL to a named Windows service. The ACL is serialized to its
        /// binary form and passed through SetNamedSecurityInfoW, and a nonzero return is a Win32
        /// error code raised as Win32Exception.
        /// </summary>
        public static void SetServiceSecurity(string serviceName, DiscretionaryAcl dacl)
        {
            // The buffer is sized from BinaryLength so that GetBinaryForm fills it exactly from
            // offset 0.
            var sd = new byte[dacl.BinaryLength];
            dacl.GetBinaryForm(sd, 0);

            uint result = NativeMethods.SetNamedSecurityInfo(
                serviceName,
                SE_OBJECT_TYPE.SE_SERVICE,
                DACL_SECURITY_INFORMATION,
                null,
                null,
                sd,
                null
            );

            if (result != 0)
                throw new System.ComponentModel.Win32Exception((int)result);
        }

        private static partial class NativeMethods
        {
            /// <summary>
            /// Source-generated P/Invoke binding the wide-character entry point, with UTF-16 string
            /// marshalling to match. Null byte arrays are passed for the parts not being changed.
            /// </summary>
            [LibraryImport("advapi32.dll", EntryPoint = "SetNamedSecurityInfoW", StringMarshalling = StringMarshalling.Utf16)]
            public static partial uint SetNamedSecurityInfo(
                [MarshalAs(UnmanagedType.LPWStr)] string pObjectName,
                SE_OBJECT_TYPE objectType,
                uint securityInfo,
                [In] byte[]? psidOwner,
                [In] byte[]? psidGroup,
                [In] byte[]? pDacl,
                [In] byte[]? pSacl);
        }
    }
#pragma warning restore CA1416
}
