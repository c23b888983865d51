using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Data;

/// <summary>
/// Whether the database can be reached, and the PostgreSQL maintenance that the administration
/// pages offer. While <see cref="DatabaseUninclused"/> is set, the web application shows the
/// database pages instead of its own.
/// </summary>
public static class DatabaseMan
{
    public static bool DatabaseUninclused { get; private set; }
    public static Exception DatabaseError { get; private set; }
    public static bool InsufficientPrivileges => DatabaseError is PostgresException { SqlState: PostgresErrorCodes.InsufficientPrivilege };

    public static void CheckConnection() => CheckConnectionAsync(CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Checks the connection until it succeeds, every five seconds, or until cancelled.
    /// </summary>
    public static async Task CheckConnectionWithRetryAsync(CancellationToken cancellationToken)
    {
        while (!await CheckConnectionAsync(cancellationToken))
        {
            Logger.Warning($"Unable to connect to the database, retrying in 5 seconds: {DatabaseError?.Message}");
            await Task.Delay(5000, cancellationToken);
        }
    }

    private static async Task<bool> CheckConnectionAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var conn = await OpenAsync(cancellationToken);
            await using var cmd = new NpgsqlCommand("SELECT 1", conn);
            await cmd.ExecuteScalarAsync(cancellationToken);
            DatabaseError = null;
            DatabaseUninclused = false;
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            DatabaseError = ex;
            DatabaseUninclused = true;
            return false;
        }
    }

    /// <summary>Marks the database as unavailable, as during an import.</summary>
    public static void Unincluse() => DatabaseUninclused = true;

    /// <summary>Records that the schema update at start-up failed; the server runs on.</summary>
    public static void ChangeScriptError() => Logger.Error("The database schema update failed; see the updater's output. BuildMaster may not work correctly until the schema is updated.");

    public static bool IsPostgresLoggingEnabled() => Show("log_statement") == "all";
    public static bool IsPostgresLoggingCollectorEnabled() => Show("logging_collector") == "on";

    /// <summary>
    /// Turns statement logging on or off for the whole server (ALTER SYSTEM) and reloads its configuration.
    /// </summary>
    public static void ConfigurePostgresLogging(bool enabled)
    {
        using var conn = OpenAsync(CancellationToken.None).GetAwaiter().GetResult();
        using (var alter = new NpgsqlCommand(enabled ? "ALTER SYSTEM SET log_statement = 'all'" : "ALTER SYSTEM RESET log_statement", conn))
            alter.ExecuteNonQuery();
        using var reload = new NpgsqlCommand("SELECT pg_reload_conf()", conn);
        reload.ExecuteNonQuery();
    }

    public static async Task VacuumAndAnalyzeAsync(CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken);
        await using var cmd = new NpgsqlCommand("VACUUM (ANALYZE)", conn) { CommandTimeout = 0 };
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// VACUUM FREEZE of the whole database, which resets the transaction id age.
    /// </summary>
    public static async Task VacuumFreezeAsync(CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken);
        await using var cmd = new NpgsqlCommand("VACUUM (FREEZE)", conn) { CommandTimeout = 0 };
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// The age of the oldest unfrozen transaction id and the statistics of each table; null when
    /// the database is not PostgreSQL or cannot be read.
    /// </summary>
    public static async Task<PostgresDatabaseInfo> GetDatabaseInfoAsync(CancellationToken cancellationToken = default)
    {
        if (!SharedConfig.PostgresEnabled)
            return null;

        try
        {
            await using var conn = await OpenAsync(cancellationToken);
            await using var ageCmd = new NpgsqlCommand("SELECT age(datfrozenxid) FROM pg_database WHERE datname = current_database()", conn);
            var age = Convert.ToInt64(await ageCmd.ExecuteScalarAsync(cancellationToken));

            var tables = new List<PostgresTableStats>();
            await using var cmd = new NpgsqlCommand(
                """
                SELECT relname, pg_total_relation_size(relid), n_live_tup, n_dead_tup,
                       last_vacuum, last_autovacuum, last_analyze, last_autoanalyze
                  FROM pg_stat_user_tables
                """, conn);
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                long live = reader.GetInt64(2), dead = reader.GetInt64(3);
                tables.Add(new PostgresTableStats(
                    reader.GetString(0), reader.GetInt64(1), live, dead,
                    live + dead == 0 ? 0d : (double)dead / (live + dead),
                    Date(reader, 4), Date(reader, 5), Date(reader, 6), Date(reader, 7)));
            }
            return new PostgresDatabaseInfo(age, tables);
        }
        catch (Exception ex) when (ex is NpgsqlException or InvalidOperationException)
        {
            Logger.Warning($"Unable to read database statistics: {ex.Message}");
            return null;
        }

        static DateTime? Date(NpgsqlDataReader r, int i) => r.IsDBNull(i) ? null : r.GetDateTime(i);
    }

    private static string Show(string setting)
    {
        using var conn = OpenAsync(CancellationToken.None).GetAwaiter().GetResult();
        using var cmd = new NpgsqlCommand("SELECT current_setting($1)", conn);
        cmd.Parameters.AddWithValue(setting);
        return (string)cmd.ExecuteScalar();
    }

    internal static async Task<NpgsqlConnection> OpenAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(SharedConfig.PostgresConnectionString))
            throw new InvalidOperationException("No PostgreSQL connection string is configured.");

        var conn = new NpgsqlConnection(SharedConfig.PostgresConnectionString);
        await conn.OpenAsync(cancellationToken);
        return conn;
    }
}

public sealed record PostgresDatabaseInfo(long TransactionIdAge, IReadOnlyList<PostgresTableStats> TableStats);

/// <summary>
/// One table's size in bytes, live and dead row counts, the share of dead rows, and when it was
/// last vacuumed and analyzed (by hand or automatically).
/// </summary>
public sealed record PostgresTableStats(string Name, long Size, long LiveTuples, long DeadTuples, double Bloat,
    DateTime? LastVacuum, DateTime? LastAutoVacuum, DateTime? LastAnalyze, DateTime? LastAutoAnalyze);
