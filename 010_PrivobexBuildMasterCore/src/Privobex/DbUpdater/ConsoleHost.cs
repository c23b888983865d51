/*
 * Applies a zip of PostgreSQL scripts to a database, each script once. RunAsync checks the
 * arguments and reads every .sql entry into memory before it connects. It then creates the
 * tracking table if needed, loads the names already recorded, and runs each remaining script with
 * its tracking row in one transaction, stopping at the first failure. After every script succeeds
 * it stores the program version through a configuration procedure, if the database has one. Each
 * error path writes to the error writer and returns 1; success returns 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Npgsql;

namespace Privobex.DbUpdater;

/// <summary>
/// The schema updater: <c>update &lt;scripts.zip&gt; --platform=pgsql --connection-string=…</c> runs
/// the zip's .sql scripts in name order, each in its own transaction, records each in
/// "__DbUpdater_Scripts", and skips those already recorded.
/// </summary>
public static class ConsoleHost
{
    /// <summary>
    /// Writes to the process console; the overload below takes writers so that callers can capture
    /// the output.
    /// </summary>
    public static Task<int> RunAsync(IEnumerable<string> args) => RunAsync(args, Console.Out, Console.Error);

    public static async Task<int> RunAsync(IEnumerable<string> args, TextWriter output, TextWriter error)
    {
        var list = args.ToList();
        // An argument starting with -- counts as an option only if it contains '='; one like
        // --verbose is left out of both lists.
        var positional = list.Where(a => !a.StartsWith("--", StringComparison.Ordinal)).ToList();
        // The key is the text between -- and the first '=', so
        // --connection-string=Host=db;Port=5432 gives the key connection-string and the value
        // Host=db;Port=5432. Keys match ignoring case. A repeated option makes ToDictionary throw
        // here, before the try block below.
        var options = list.Where(a => a.StartsWith("--", StringComparison.Ordinal) && a.Contains('='))
            .ToDictionary(a => a[2..a.IndexOf('=')], a => a[(a.IndexOf('=') + 1)..], StringComparer.OrdinalIgnoreCase);

        if (positional.Count != 2 || !string.Equals(positional[0], "update", StringComparison.OrdinalIgnoreCase))
        {
            error.WriteLine("Usage: update <scripts.zip> --platform=pgsql --connection-string=<connection string>");
            return 1;
        }

        // Without --platform the fallback is sqlserver, which the next check rejects, so
        // --platform=pgsql is always required.
        var platform = options.GetValueOrDefault("platform") ?? "sqlserver";
        if (!string.Equals(platform, "pgsql", StringComparison.OrdinalIgnoreCase))
        {
            error.WriteLine($"Platform \"{platform}\" is not supported; use --platform=pgsql.");
            return 1;
        }

        if (!options.TryGetValue("connection-string", out var connectionString) || string.IsNullOrWhiteSpace(connectionString))
        {
            error.WriteLine("--connection-string is required.");
            return 1;
        }

        var zipPath = positional[1];
        if (!File.Exists(zipPath))
        {
            error.WriteLine($"Script file {zipPath} was not found.");
            return 1;
        }

        var scripts = new List<(string Name, string Text)>();
        using (var zip = ZipFile.OpenRead(zipPath))
        {
            // Only entries ending in .sql run, sorted by full path with ordinal comparison, so
            // 10.sql runs before 9.sql unless names are zero-padded. The full path inside the zip
            // is also the name that is recorded.
            foreach (var entry in zip.Entries.Where(e => e.FullName.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)).OrderBy(e => e.FullName, StringComparer.Ordinal))
            {
                using var reader = new StreamReader(entry.Open());
                scripts.Add((entry.FullName, await reader.ReadToEndAsync()));
            }
        }

        try
        {
            // Everything from connecting onward is inside the try, so connection and SQL errors
            // end as a message and exit code 1.
            await using var conn = new NpgsqlConnection(connectionString);
            await conn.OpenAsync();

            // Runs on every update and creates the table only if it is absent. Script_Name is the
            // primary key, so each script can be recorded only once.
            await using (var create = new NpgsqlCommand("CREATE TABLE IF NOT EXISTS \"__DbUpdater_Scripts\" (\"Script_Name\" VARCHAR(255) NOT NULL PRIMARY KEY, \"Executed_Date\" TIMESTAMPTZ NOT NULL DEFAULT now())", conn))
                await create.ExecuteNonQueryAsync();

            // Names are compared ordinally, so a script whose name differs from a recorded one
            // only in case runs again.
            var applied = new HashSet<string>(StringComparer.Ordinal);
            await using (var read = new NpgsqlCommand("SELECT \"Script_Name\" FROM \"__DbUpdater_Scripts\"", conn))
            await using (var reader = await read.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                    applied.Add(reader.GetString(0));
            }

            int count = 0;
            foreach (var (name, text) in scripts.Where(s => !applied.Contains(s.Name)))
            {
                output.WriteLine($"Executing {name}...");
                // The script and its tracking row share this transaction, so a script is recorded
                // only when its changes commit.
                await using var tran = await conn.BeginTransactionAsync();
                try
                {
                    await using (var run = new NpgsqlCommand(text, conn, tran))
                        await run.ExecuteNonQueryAsync();
                    await using (var record = new NpgsqlCommand("INSERT INTO \"__DbUpdater_Scripts\" (\"Script_Name\") VALUES ($1)", conn, tran))
                    {
                        record.Parameters.AddWithValue(name);
                        await record.ExecuteNonQueryAsync();
                    }
                    await tran.CommitAsync();
                    count++;
                }
                catch (Exception ex)
                {
                    // Only this script is rolled back. Scripts committed earlier stay, and later
                    // ones do not run, so the next run starts again at this script.
                    await tran.RollbackAsync();
                    error.WriteLine($"Script {name} failed: {ex.Message}");
                    return 1;
                }
            }

            // The remainder counts as already applied because any failure has already returned
            // above.
            output.WriteLine($"{count} script(s) executed, {scripts.Count - count} already applied.");

            // The version of the program that ran the update (the one it sets at start, by default its
            // entry assembly's) is kept as the schema version, which the program compares with its own.
            var version = PrivobexLib.ApplicationVersion;
            // to_regprocedure gives NULL when no procedure with this exact signature exists, so
            // the version is stored only in databases that have it.
            await using var hasSetter = new NpgsqlCommand("SELECT to_regprocedure('\"Configuration_SetValue\"(varchar,text)') IS NOT NULL", conn);
            if (version is not null && (bool)(await hasSetter.ExecuteScalarAsync())!)
            {
                await using var setVersion = new NpgsqlCommand("CALL \"Configuration_SetValue\"($1, $2)", conn);
                setVersion.Parameters.AddWithValue("Diagnostics.DbVersion");
                setVersion.Parameters.AddWithValue(version.ToString());
                await setVersion.ExecuteNonQueryAsync();
            }

            return 0;
        }
        catch (Exception ex)
        {
            error.WriteLine($"Database update failed: {ex.Message}");
            return 1;
        }
    }
}
