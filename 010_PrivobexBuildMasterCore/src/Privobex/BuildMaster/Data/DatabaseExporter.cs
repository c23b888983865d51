/*
 * Dumps every base table of the current schema, except the schema updater's scripts table, into a
 * zip that is written to the caller's stream. All reads share one RepeatableRead transaction, so
 * every table comes from the same snapshot. The table list is read first, in name order. Each
 * table then gets its own .tsv entry, filled from a COPY text export in chunks of 81920
 * characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;

namespace Privobex.BuildMaster.Data;

/// <summary>
/// Writes every table of the database to a zip, one entry per table in PostgreSQL's COPY text
/// format, which <see cref="DatabaseImporter"/> reads back.
/// </summary>
public static class DatabaseExporter
{
    /// <summary>
    /// The export leaves this table out, so an import, which truncates only the tables found in the
    /// file, keeps the target's record of which scripts have run.
    /// </summary>
    internal const string ScriptsTable = "__DbUpdater_Scripts";

    public static async Task ExportDatabaseAsync(Stream output, CancellationToken cancellationToken)
    {
        await using var conn = new NpgsqlConnection(SharedConfig.PostgresConnectionString);
        await conn.OpenAsync(cancellationToken);
        // One snapshot for all tables, so that the rows agree with each other.
        await using var tran = await conn.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, cancellationToken);

        var tables = new List<string>();
        await using (var cmd = new NpgsqlCommand("SELECT table_name FROM information_schema.tables WHERE table_schema = current_schema() AND table_type = 'BASE TABLE' AND table_name <> $1 ORDER BY table_name", conn, tran))
        {
            cmd.Parameters.AddWithValue(ScriptsTable);
            await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                tables.Add(reader.GetString(0));
        }

        // Passing true leaves the caller's stream open when the archive is disposed, which is what
        // writes the zip's central directory.
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, true);
        foreach (var table in tables)
        {
            var entry = zip.CreateEntry(table + ".tsv");
            await using var entryStream = entry.Open();
            await using var writer = new StreamWriter(entryStream);
            // The entry's writer and the COPY reader are disposed at the end of each loop pass, so
            // each table's export ends before the next one starts on the same connection.
            using var copy = await conn.BeginTextExportAsync($"COPY {Quote(table)} TO STDOUT", cancellationToken);
            var buffer = new char[81920];
            int read;
            while ((read = await copy.ReadAsync(buffer, cancellationToken)) > 0)
                await writer.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
    }

    /// <summary>
    /// Doubles any embedded quote and wraps the result in quotes: a"b becomes "a""b".
    /// </summary>
    internal static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
}
