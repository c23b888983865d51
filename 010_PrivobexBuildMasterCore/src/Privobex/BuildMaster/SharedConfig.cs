using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Data.Embedded;
using Privobex.Configuration;

namespace Privobex.BuildMaster;

/// <summary>
/// The machine-level settings (database connections, web server URLs and certificate, request
/// logging), kept in BuildMaster.json in the data folder. The data folder is
/// /var/buildmaster on Linux and %ProgramData%\BuildMaster on Windows; BUILDMASTER_DATA_DIR
/// points it elsewhere.
/// </summary>
public static class SharedConfig
{
    private static readonly JsonSerializerOptions jsonOptions = new() { WriteIndented = true };
    private static readonly object syncLock = new();
    private static PrivobexProductConfiguration current = new();

    public static string DataDirectory => Environment.GetEnvironmentVariable("BUILDMASTER_DATA_DIR") is { Length: > 0 } dir
        ? dir
        : OperatingSystem.IsLinux() ? "/var/buildmaster" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BuildMaster");

    public static string ConfigFilePath => Path.Combine(DataDirectory, "BuildMaster.json");

    public static string ConnectionString => current.ConnectionString;
    public static string PostgresConnectionString => current.PostgresConnectionString;
    public static bool PostgresEnabled => !string.IsNullOrEmpty(current.PostgresConnectionString);
    public static bool EmbeddedDatabaseEnabled => PostgresEnabled && EmbeddedDatabaseMan.IsConfigured;
    public static PrivobexProductCertificateConfiguration WebServerCertificate => current.WebServerCertificate;
    public static bool? EnableRequestLogging => current.EnableRequestLogging;
    public static string RequestLoggingDirectory => current.RequestLoggingDirectory;

    public static IReadOnlyList<WebServerBinding> WebServerUrls =>
        [.. (current.WebServerUrls is { Length: > 0 } urls ? urls : ["http://*:8622/"]).Select(WebServerBinding.Parse)];

    public static string GetRequestLoggingDirectory() => string.IsNullOrWhiteSpace(current.RequestLoggingDirectory)
        ? Path.Combine(DataDirectory, OperatingSystem.IsLinux() ? "logs" : "Logs")
        : current.RequestLoggingDirectory;

    /// <summary>
    /// Reads the settings file again. With <paramref name="secretsRequired"/>, a file without any
    /// database connection string is an error.
    /// </summary>
    public static void Initialize(bool secretsRequired)
    {
        lock (syncLock)
        {
            current = Load();
        }

        if (secretsRequired && string.IsNullOrEmpty(current.ConnectionString) && string.IsNullOrEmpty(current.PostgresConnectionString))
            throw new InvalidOperationException($"No database connection string is configured in {ConfigFilePath}.");
    }

    /// <summary>
    /// Saves the PostgreSQL connection string in the settings file and reads the file again.
    /// </summary>
    public static void AddPostgreSqlConnection(string connectionString, bool secretsRequired = true)
    {
        UpdateConfigFile(file => file.PostgresConnectionString = connectionString);
        Initialize(secretsRequired);
    }

    /// <summary>
    /// Changes the settings file on disk; <see cref="Initialize"/> makes the change take effect in
    /// this process.
    /// </summary>
    public static void UpdateConfigFile(Action<PrivobexProductConfiguration> update)
    {
        lock (syncLock)
        {
            var file = Load();
            update(file);
            Directory.CreateDirectory(DataDirectory);
            var temp = ConfigFilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(file, jsonOptions));
            File.Move(temp, ConfigFilePath, true);
        }
    }

    private static PrivobexProductConfiguration Load()
    {
        var path = ConfigFilePath;
        return File.Exists(path) ? JsonSerializer.Deserialize<PrivobexProductConfiguration>(File.ReadAllText(path), jsonOptions) ?? new() : new();
    }
}

/// <summary>
/// One URL of the integrated web server; a host name of * listens on any host name.
/// </summary>
public sealed partial record WebServerBinding(string Url, string Scheme, string HostName, int Port)
{
    public bool IsHttps => string.Equals(this.Scheme, "https", StringComparison.OrdinalIgnoreCase);

    public static WebServerBinding Parse(string url)
    {
        var m = UrlRegex().Match(url);
        if (!m.Success)
            throw new FormatException($"\"{url}\" is not a valid web server URL.");

        var scheme = m.Groups["scheme"].Value.ToLowerInvariant();
        int port = m.Groups["port"].Success ? int.Parse(m.Groups["port"].Value) : scheme == "https" ? 443 : 80;
        return new WebServerBinding(url, scheme, m.Groups["host"].Value, port);
    }

    [GeneratedRegex(@"\A(?<scheme>https?)://(?<host>\[[^\]]+\]|[^:/]+)(:(?<port>\d+))?(/.*)?\z", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture)]
    private static partial Regex UrlRegex();
}
