using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Npgsql;

namespace Privobex.BuildMaster.Data;

/// <summary>
/// Replaces the rows of the database with those of a file that <see cref="DatabaseExporter"/>
/// wrote, in one transaction. Progress goes to <see cref="LogMessageHandler"/> and to the log that
/// the import status page shows.
/// </summary>
public static class DatabaseImporter
{
    private static readonly StringBuilder log = new();

    public static Action<string> LogMessageHandler { get; set; }
    /// <summary>True once an import has begun in this process; the web application's pages then show its log.</summary>
    public static bool Importing { get; private set; }

    public static string GetLog()
    {
        lock (log)
            return log.ToString();
    }

    /// <summary>
    /// Starts the import. With <paramref name="wait"/> the call returns when it is done (and throws
    /// if it failed); otherwise it runs in the background and restarts the process when finished,
    /// so the server comes back on the imported data.
    /// </summary>
    public static void BeginImport(string fileName, bool wait)
    {
        Importing = true;
        var import = Task.Run(() => ImportAsync(fileName));
        if (wait)
        {
            import.GetAwaiter().GetResult();
            return;
        }

        import.ContinueWith(t =>
        {
            if (t.IsFaulted)
                Log("Import failed: " + t.Exception.InnerException?.Message);
            RestartMan.RestartProcess();
        });
    }

    private static async Task ImportAsync(string fileName)
    {
        Log($"Importing {fileName}...");
        using var zip = ZipFile.OpenRead(fileName);
        var entries = zip.Entries.Where(e => e.FullName.EndsWith(".tsv", StringComparison.OrdinalIgnoreCase)).ToList();
        var tables = entries.Select(e => DatabaseExporter.Quote(Path.GetFileNameWithoutExtension(e.FullName))).ToList();

        await using var conn = new NpgsqlConnection(SharedConfig.PostgresConnectionString);
        await conn.OpenAsync();
        await using var tran = await conn.BeginTransactionAsync();

        // Foreign keys are not checked while the tables are filled in file order.
        await Execute(conn, "SET LOCAL session_replication_role = replica");
        if (tables.Count > 0)
            await Execute(conn, $"TRUNCATE {string.Join(", ", tables)} CASCADE");

        for (int i = 0; i < entries.Count; i++)
        {
            Log($"Importing {tables[i]}...");
            using var reader = new StreamReader(entries[i].Open());
            await using (var copy = await conn.BeginTextImportAsync($"COPY {tables[i]} FROM STDIN"))
            {
                var buffer = new char[81920];
                int read;
                while ((read = await reader.ReadAsync(buffer)) > 0)
                    await copy.WriteAsync(buffer, 0, read);
            }
        }

        // Sequences continue after the highest imported key.
        await Execute(conn,
            """
            DO $$
            DECLARE r record;
            BEGIN
                FOR r IN SELECT c.table_name, c.column_name, pg_get_serial_sequence(quote_ident(c.table_name), c.column_name) AS seq
                           FROM information_schema.columns c
                          WHERE c.table_schema = current_schema()
                            AND pg_get_serial_sequence(quote_ident(c.table_name), c.column_name) IS NOT NULL
                LOOP
                    EXECUTE format('SELECT setval(%L, COALESCE((SELECT max(%I) FROM %I), 0) + 1, false)', r.seq, r.column_name, r.table_name);
                END LOOP;
            END $$
            """);

        await tran.CommitAsync();
        Log("Import complete.");
    }

    private static async Task Execute(NpgsqlConnection conn, string sql)
    {
        await using var cmd = new NpgsqlCommand(sql, conn) { CommandTimeout = 0 };
        await cmd.ExecuteNonQueryAsync();
    }

    private static void Log(string message)
    {
        lock (log)
            log.AppendLine(message);
        LogMessageHandler?.Invoke(message);
    }
}
